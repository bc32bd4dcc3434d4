using CyriLin.Enrollment.Abstractions;
using CyriLin.Enrollment.Usb;

namespace CyriLin.Tests.Enrollment;

public class UsbFingerEnrollmentTests
{
    private sealed class Reporter<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    [Fact]
    public async Task Three_captures_from_the_reader_merge_into_one_clock_template()
    {
        using var scanner = new ZkFingerSdkScanner();
        Assert.True(scanner.IsReady, scanner.Status);
        var stages = new List<EnrollStage>();

        var template = await UsbFingerEnrollment.EnrollAsync(scanner, "1001", 6, new Reporter<EnrollProgress>(p => stages.Add(p.Stage)), default);

        Assert.Equal(("1001", BiometricType.Fingerprint, 6, "zkteco/finger"), (template.UserId, template.Type, template.Index, template.Format));
        Assert.Equal(3, stages.Count(s => s == EnrollStage.SampleAccepted));
        Assert.Equal(EnrollStage.Completed, stages[^1]);
        Assert.True(scanner.Match(template.Data, (await scanner.CaptureAsync(default))!) > 0);
    }
}
