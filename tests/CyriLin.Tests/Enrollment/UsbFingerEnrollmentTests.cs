/*
 * Drives UsbFingerEnrollment with a scanner that returns scripted captures, matches captures by
 * their first byte only, and merges three samples into their first bytes. Reporter passes each
 * progress report straight to a delegate, so the stages are collected in the order they are
 * reported.
 */
using CyriLin.Enrollment.Abstractions;
using CyriLin.Enrollment.Usb;

namespace CyriLin.Tests.Enrollment;

public class UsbFingerEnrollmentTests
{
    private sealed class Reporter<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>A reader that hands out the given captures; a capture's first byte names its finger.</summary>
    private sealed class Captures(params byte[][] captures) : IFingerprintScanner
    {
        private readonly Queue<byte[]> _next = new(captures);
        public string Status => "";
        public bool IsReady => true;
        public Task<byte[]?> CaptureAsync(CancellationToken ct) => Task.FromResult(_next.TryDequeue(out var c) ? c : null);
        public byte[]? Merge(byte[] first, byte[] second, byte[] third) => [first[0], second[0], third[0]];
        public int Match(byte[] a, byte[] b) => a[0] == b[0] ? 100 : 0;
        public void Dispose() { }
    }

    [Fact]
    public async Task Another_finger_is_rejected_and_taken_again_and_a_reader_giving_up_cancels()
    {
        var stages = new List<EnrollStage>();
        var progress = new Reporter<EnrollProgress>(p => stages.Add(p.Stage));

        // Captures 1, 2, 1, 1: the 2 does not match the first sample, so it is rejected and a
        // further capture is taken. The three accepted 1s merge into [1, 1, 1].
        var template = await UsbFingerEnrollment.EnrollAsync(new Captures([1], [2], [1], [1]), "7", 0, progress, default);

        Assert.Equal([1, 1, 1], template.Data);
        Assert.Single(stages, EnrollStage.SampleRejected);
        Assert.Equal(3, stages.Count(s => s == EnrollStage.SampleAccepted));
        Assert.Equal(EnrollStage.Completed, stages[^1]);
        // After its single capture the scanner returns null, and enrollment ends with
        // OperationCanceledException.
        await Assert.ThrowsAsync<OperationCanceledException>(
            () => UsbFingerEnrollment.EnrollAsync(new Captures([1]), "7", 0, progress, default));
    }
}
