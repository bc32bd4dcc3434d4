using SkiaSharp;
using Localization = CyriLin.Core.Localization;
namespace CyriLin.Enrollment.Photos;

/// <summary>Preparación de fotos de rostro para el registro facial del reloj: formato <c>zkteco/biophoto</c>, JPG de 720x1280 y de hasta 20 KB. Con fondo liso y claro el reloj reconoce mejor.</summary>
public static class FacePhoto
{
    /// <summary>Ancho de la imagen de salida, en píxeles.</summary>
    public const int Width = 720;
    /// <summary>Alto de la imagen de salida, en píxeles.</summary>
    public const int Height = 1280;
    /// <summary>Tamaño máximo del JPG de salida, en bytes (20 KB): el límite del reloj.</summary>
    public const int MaxBytes = 20 * 1024;
    /// <summary>Formato que el reloj acepta para las fotos públicas de rostro.</summary>
    public const string Format = "zkteco/biophoto";

    /// <summary>Convierte una imagen cualquiera en una foto válida para el reloj: JPG (máx. 20 KB) recortado a 9:16 con la persona hacia arriba, a 720x1280. No deforma el rostro; si la resolución o el fondo no acompañan, lo avisa en <see cref="FacePhotoResult.Warnings"/> y no bloquea.</summary>
    public static FacePhotoResult Prepare(byte[] input)
    {
        using SKBitmap src = Decode(input)
            ?? throw new InvalidDataException(Localization.L.T("No se pudo leer la imagen (use JPG o PNG)."));
        var warnings = new List<string>();
        if (src.Width < Width || src.Height < Height * 0.5)
            warnings.Add(Localization.L.F("La foto es pequeña ({0}×{1}); se ampliará y puede verse borrosa. Use una de al menos 720×1280.", src.Width, src.Height));
        // Recorte 9:16 (720x1280), desplazado hacia arriba; los píxeles no se retocan. Si el fondo no es claro, lo avisa.
        const int dstW = Width, dstH = Height;
        int srcW, srcH;
        // Cross-multiplying compares aspect ratios without floats. It is true when the source is
        // 9:16 or narrower, e.g. 1080×2400 crops to 1080×1920. Integer division keeps srcH within
        // the source height.
        if (src.Width * 16 <= src.Height * 9) { srcW = src.Width; srcH = srcW * 16 / 9; } //fuente muy alta (p. ej. celular portrait): recorte vertical 9:16 a todo el ancho
        else { srcH = src.Height; srcW = srcH * 9 / 16; } //fuente apaisada/estándar: recorte horizontal 9:16
        int ox = (src.Width - srcW) / 2;
        // A quarter of the spare height goes above the crop and three quarters below, e.g. 480
        // spare rows give oy 120.
        int oy = Math.Clamp((src.Height - srcH) / 4, 0, src.Height - srcH); //más arriba que el centro
        var bmp = new SKBitmap(new SKImageInfo(dstW, dstH, SKImageInfo.PlatformColorType, SKAlphaType.Opaque));
        try
        {
            using (var canvas = new SKCanvas(bmp))
            {
                // The target is opaque, so white shows wherever a PNG has transparency.
                canvas.Clear(SKColors.White);
                using var img = SKImage.FromBitmap(src);
                canvas.DrawImage(img, new SKRect(ox, oy, ox + srcW, oy + srcH), new SKRect(0, 0, dstW, dstH),
                    new SKSamplingOptions(SKCubicResampler.Mitchell), null);
            }
            if (BorderLuminance(bmp) < 150)
                warnings.Add(Localization.L.T("El fondo parece oscuro: el reloj reconoce mejor con fondo claro y liso."));

            var box = SkinBox(bmp);
            if (box == null) warnings.Add(Localization.L.T("No se distingue una cara: revise que la persona mire de frente y con buena luz."));
            else if (box.Value.Height < dstH * 0.22f) warnings.Add(Localization.L.T("La cara parece pequeña: acérquese o recorte la foto para que la cara ocupe más espacio."));

            // calidad bajando hasta entrar en 20 KB
            byte[] jpg = [];
            int q = 90;
            // Tries quality 90, 85 … 5, at most 18 encodes. If none fits, q leaves the loop as 0
            // and the throw below keeps it out of the result.
            for (; q >= 5; q -= 5)
            {
                jpg = Encode(bmp, q);
                if (jpg.Length <= MaxBytes) break;
            }
            if (jpg.Length > MaxBytes)
                throw new InvalidDataException(Localization.L.F("No se pudo comprimir la foto a 20 KB (queda en {0} KB). Use una foto con fondo liso.", (jpg.Length + 1023) / 1024));
            // Fires at quality 25 or lower.
            if (q < 30) warnings.Add(Localization.L.F("Para caber en 20 KB se comprimió mucho (calidad {0}); una foto con fondo liso queda mejor.", q));

            return new FacePhotoResult(jpg, dstW, dstH, q, warnings);
        }
        finally { bmp.Dispose(); }
    }

    /// <summary>Decodifica la imagen y aplica su orientación de EXIF: si se ignora, la foto de un celular puede venir girada.</summary>
    private static SKBitmap? Decode(byte[] input)
    {
        using var codec = SKCodec.Create(new SKMemoryStream(input));
        if (codec is null) return null;
        var bmp = SKBitmap.Decode(codec);
        if (bmp == null) return null;
        var origin = codec.EncodedOrigin;
        if (origin == SKEncodedOrigin.TopLeft) return bmp; //orientación normal
        bool swap = origin is SKEncodedOrigin.RightTop or SKEncodedOrigin.LeftBottom; //90°/270°: cambian ancho y alto
        var oriented = swap ? new SKBitmap(bmp.Height, bmp.Width) : new SKBitmap(bmp.Width, bmp.Height);
        using (var canvas = new SKCanvas(oriented))
        {
            switch (origin)
            {
                case SKEncodedOrigin.BottomRight: canvas.RotateDegrees(180, bmp.Width / 2f, bmp.Height / 2f); break;
                // Translating by the new width first brings the image, rotated 90° about the
                // origin, back onto the canvas.
                case SKEncodedOrigin.RightTop: canvas.Translate(oriented.Width, 0); canvas.RotateDegrees(90); break;
                case SKEncodedOrigin.LeftBottom: canvas.Translate(0, oriented.Height); canvas.RotateDegrees(270); break;
                default: break; //espejados/otros: se usan sin corregir
            }
            canvas.DrawBitmap(bmp, 0, 0);
        }
        bmp.Dispose();
        return oriented;
    }

    private static byte[] Encode(SKBitmap bmp, int quality)
    {
        using var img = SKImage.FromBitmap(bmp);
        using var data = img.Encode(SKEncodedImageFormat.Jpeg, quality) ?? throw new InvalidDataException(Localization.L.T("No se pudo convertir la foto a JPG."));
        return data.ToArray();
    }

    /// <summary>Luminancia media del borde superior y de los laterales de la imagen: si el fondo es oscuro, el reloj no distingue bien la cara.</summary>
    internal static double BorderLuminance(SKBitmap b)
    {
        double sum = 0; long count = 0;
        // Samples every 8th pixel in the top tenth and in the left and right tenths, on a 0–255
        // luma scale.
        int band = b.Width / 10, top = b.Height / 10;
        for (int y = 0; y < b.Height; y += 8)
            for (int x = 0; x < b.Width; x += 8)
                if (y < top || x < band || x >= b.Width - band)
                {
                    var c = b.GetPixel(x, y);
                    sum += 0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue;
                    count++;
                }
        // An image too small to have a border counts as bright, so it raises no dark-background
        // warning.
        return count == 0 ? 255 : sum / count;
    }

    /// <summary>Caja de piel (rango YCbCr clásico) sobre los tres cuartos superiores: rostro si hay bastante piel. Heurística simple; si falla, sólo avisa.</summary>
    internal static SKRectI? SkinBox(SKBitmap b)
    {
        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1, n = 0;
        // Scans the upper three quarters and the middle three quarters of the width every 4th
        // pixel: 32,400 samples at 720×1280, of which at least 200 must be skin.
        for (int y = 0; y < b.Height * 3 / 4; y += 4)
            for (int x = b.Width / 8; x < b.Width * 7 / 8; x += 4)
            {
                var c = b.GetPixel(x, y);
                // BT.601 chroma from RGB. A pixel counts as skin only with Cb 77–127 and Cr
                // 133–173.
                double cb = 128 - 0.168736 * c.Red - 0.331264 * c.Green + 0.5 * c.Blue;
                double cr = 128 + 0.5 * c.Red - 0.418688 * c.Green - 0.081312 * c.Blue;
                if (cb < 77 || cb > 127 || cr < 133 || cr > 173) continue;
                n++;
                if (x < minX) minX = x; if (x > maxX) maxX = x; if (y < minY) minY = y; if (y > maxY) maxY = y;
            }
        if (n < 200) return null;
        // Bounds are in sampled pixel coordinates, so the box height is maxY − minY.
        return new SKRectI(minX, minY, maxX, maxY);
    }
}
