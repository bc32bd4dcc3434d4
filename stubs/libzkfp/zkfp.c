/*
 * Stand-in for libzkfp, the ZKFinger SDK 10 library of the ZKTeco ZK9500 USB fingerprint reader,
 * with the functions the program's ZkFingerSdkScanner calls. It plays one reader with one finger
 * on it: every capture gives a grey image and a template of that finger's minutiae, each capture
 * moved a little as a real finger is, so that captures of it match and merge.
 *
 * Template: "SFP1", a count, then per minutia x (u16 LE), y (u16 LE) and angle (0-179, u8).
 * Match compares the minutiae within a tolerance and gives a score 0-100 (0: another finger);
 * Merge checks the second and third against the first and averages the minutiae.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ZKFP_ERR_OK 0
#define ZKFP_ERR_NOT_SUPPORT (-4)
#define ZKFP_ERR_INVALID_PARAM (-5)
#define ZKFP_ERR_INVALID_HANDLE (-7)
#define ZKFP_ERR_MEMORY_NOT_ENOUGH (-11)
#define ZKFP_ERR_MERGE (-22)

#define WIDTH 300
#define HEIGHT 400
#define MINUTIAE 40
#define MAX_MINUTIAE 255
#define TOLERANCE 6
#define ANGLE_TOLERANCE 10
#define MATCH_THRESHOLD 40

typedef struct { int x, y, angle; } minutia;

static int initialized;
static int device_handle, db_handle; /* their addresses are the handles */
static uint32_t captures;

/* The reader's finger: fixed minutiae from a seeded generator. */
static uint32_t next_random(uint32_t *state) { return *state = *state * 1103515245u + 12345u, *state >> 8; }

static int finger_minutiae(minutia *m, uint32_t seed)
{
    uint32_t base = 20250101u, jitter = seed;
    for (int i = 0; i < MINUTIAE; i++) {
        m[i].x = 20 + next_random(&base) % (WIDTH - 40) + (int)(next_random(&jitter) % 5) - 2;
        m[i].y = 20 + next_random(&base) % (HEIGHT - 40) + (int)(next_random(&jitter) % 5) - 2;
        m[i].angle = (next_random(&base) % 180 + next_random(&jitter) % 7 + 177) % 180;
    }
    return MINUTIAE;
}

static unsigned int write_template(unsigned char *t, const minutia *m, int n)
{
    memcpy(t, "SFP1", 4);
    t[4] = (unsigned char)n;
    for (int i = 0; i < n; i++) {
        unsigned char *p = t + 5 + i * 5;
        p[0] = m[i].x & 0xFF; p[1] = m[i].x >> 8;
        p[2] = m[i].y & 0xFF; p[3] = m[i].y >> 8;
        p[4] = (unsigned char)m[i].angle;
    }
    return 5 + n * 5;
}

/* The minutiae of a template, or -1 when it is not one. */
static int read_template(const unsigned char *t, unsigned int size, minutia *m)
{
    if (!t || size < 5 || memcmp(t, "SFP1", 4) != 0 || size < 5u + t[4] * 5u) return -1;
    for (int i = 0; i < t[4]; i++) {
        const unsigned char *p = t + 5 + i * 5;
        m[i].x = p[0] | p[1] << 8;
        m[i].y = p[2] | p[3] << 8;
        m[i].angle = p[4];
    }
    return t[4];
}

/* Index in b of the minutia that matches a, or -1. */
static int find(const minutia *a, const minutia *b, int nb)
{
    for (int j = 0; j < nb; j++) {
        int da = abs(a->angle - b[j].angle);
        if (abs(a->x - b[j].x) <= TOLERANCE && abs(a->y - b[j].y) <= TOLERANCE
            && (da <= ANGLE_TOLERANCE || 180 - da <= ANGLE_TOLERANCE))
            return j;
    }
    return -1;
}

static int score(const minutia *a, int na, const minutia *b, int nb)
{
    int matched = 0;
    for (int i = 0; i < na; i++) matched += find(&a[i], b, nb) >= 0;
    int s = na > 0 && nb > 0 ? 100 * matched / (na > nb ? na : nb) : 0;
    return s >= MATCH_THRESHOLD ? s : 0;
}

int ZKFPM_Init(void) { int was = initialized; initialized = 1; return was; }

int ZKFPM_Terminate(void) { initialized = 0; return ZKFP_ERR_OK; }

int ZKFPM_GetDeviceCount(void) { return initialized ? 1 : 0; }

void *ZKFPM_OpenDevice(int index) { return initialized && index == 0 ? &device_handle : NULL; }

int ZKFPM_CloseDevice(void *device) { return device == &device_handle ? ZKFP_ERR_OK : ZKFP_ERR_INVALID_HANDLE; }

/* 1: image width, 2: image height. */
int ZKFPM_GetParameters(void *device, int code, unsigned char *value, unsigned int *size)
{
    if (device != &device_handle) return ZKFP_ERR_INVALID_HANDLE;
    if (code != 1 && code != 2) return ZKFP_ERR_NOT_SUPPORT;
    if (!value || !size || *size < 4) return ZKFP_ERR_INVALID_PARAM;
    int32_t v = code == 1 ? WIDTH : HEIGHT;
    memcpy(value, &v, 4);
    *size = 4;
    return ZKFP_ERR_OK;
}

int ZKFPM_AcquireFingerprint(void *device, unsigned char *image, unsigned int image_size,
                             unsigned char *template_out, unsigned int *template_size)
{
    if (device != &device_handle) return ZKFP_ERR_INVALID_HANDLE;
    if (!image || image_size < WIDTH * HEIGHT || !template_out || !template_size) return ZKFP_ERR_INVALID_PARAM;
    minutia m[MINUTIAE];
    int n = finger_minutiae(m, ++captures);
    if (*template_size < 5u + n * 5u) return ZKFP_ERR_MEMORY_NOT_ENOUGH;
    for (int y = 0; y < HEIGHT; y++)          /* ridges: rings around the middle of the pad */
        for (int x = 0; x < WIDTH; x++) {
            int dx = x - WIDTH / 2 - (int)(captures % 5), dy = y - HEIGHT / 2;
            image[y * WIDTH + x] = (dx * dx + dy * dy) / 90 % 2 ? 0x30 : 0xE0;
        }
    *template_size = write_template(template_out, m, n);
    return ZKFP_ERR_OK;
}

void *ZKFPM_DBInit(void) { return &db_handle; }

int ZKFPM_DBFree(void *db) { return db == &db_handle ? ZKFP_ERR_OK : ZKFP_ERR_INVALID_HANDLE; }

int ZKFPM_DBMatch(void *db, unsigned char *a, unsigned int a_size, unsigned char *b, unsigned int b_size)
{
    if (db != &db_handle) return ZKFP_ERR_INVALID_HANDLE;
    minutia ma[MAX_MINUTIAE], mb[MAX_MINUTIAE];
    int na = read_template(a, a_size, ma), nb = read_template(b, b_size, mb);
    if (na < 0 || nb < 0) return ZKFP_ERR_INVALID_PARAM;
    return score(ma, na, mb, nb);
}

/* The templates carry their own length, so the three are read as far as they say. */
int ZKFPM_DBMerge(void *db, unsigned char *t1, unsigned char *t2, unsigned char *t3,
                  unsigned char *merged, unsigned int *merged_size)
{
    if (db != &db_handle) return ZKFP_ERR_INVALID_HANDLE;
    if (!merged || !merged_size) return ZKFP_ERR_INVALID_PARAM;
    minutia m[3][MAX_MINUTIAE];
    unsigned char *t[3] = { t1, t2, t3 };
    int n[3];
    for (int k = 0; k < 3; k++)
        if ((n[k] = read_template(t[k], t[k] ? 5u + t[k][4] * 5u : 0, m[k])) < 0) return ZKFP_ERR_MERGE;
    if (!score(m[0], n[0], m[1], n[1]) || !score(m[0], n[0], m[2], n[2])) return ZKFP_ERR_MERGE;
    for (int i = 0; i < n[0]; i++) {
        int sx = m[0][i].x, sy = m[0][i].y, count = 1;
        for (int k = 1; k < 3; k++) {
            int j = find(&m[0][i], m[k], n[k]);
            if (j >= 0) { sx += m[k][j].x; sy += m[k][j].y; count++; }
        }
        m[0][i].x = sx / count;
        m[0][i].y = sy / count;
    }
    if (*merged_size < 5u + n[0] * 5u) return ZKFP_ERR_MEMORY_NOT_ENOUGH;
    *merged_size = write_template(merged, m[0], n[0]);
    return ZKFP_ERR_OK;
}
