// Stand-in for the camera library FlashCap (not served by NuGet), as CameraCaptureWindow calls it: one stand-in
// camera whose frames are generated images (JPEG, as a webcam's MJPEG stream hands them on), delivered at the
// frame rate of the chosen characteristics until stopped.
using System.Threading.Channels;
using SkiaSharp;

namespace FlashCap;

public enum PixelFormats { Unknown, JPEG }

/// <summary>How frames are handed to the callback; the stand-in's frames are already JPEG.</summary>
public enum TranscodeFormats { Auto }

public readonly record struct Fraction(int Numerator, int Denominator);

public sealed record VideoCharacteristics(PixelFormats PixelFormat, int Width, int Height, Fraction FramesPerSecond);

public sealed class CaptureDevices
{
    public IEnumerable<CaptureDeviceDescriptor> EnumerateDescriptors()
        => [new CaptureDeviceDescriptor("Stand-in camera", [new VideoCharacteristics(PixelFormats.JPEG, 1280, 720, new Fraction(30, 1))])];
}

public sealed class CaptureDeviceDescriptor(string name, VideoCharacteristics[] characteristics)
{
    public string Name => name;
    public VideoCharacteristics[] Characteristics => characteristics;

    /// <summary>Opens the camera; frames flow once it is started. At most <paramref name="maxQueuedFrames"/> wait
    /// for the callback; when <paramref name="dropWhenBehind"/> is set the oldest waiting frame gives way to a new
    /// one, otherwise the camera waits.</summary>
    public Task<CaptureDevice> OpenAsync(VideoCharacteristics characteristics, TranscodeFormats transcode,
        bool dropWhenBehind, int maxQueuedFrames, Action<PixelBufferScope> frameArrived)
        => Task.FromResult(new CaptureDevice(characteristics, dropWhenBehind, maxQueuedFrames, frameArrived));
}

public sealed class PixelBuffer(byte[] image)
{
    /// <summary>The frame as an encoded image (JPEG).</summary>
    public byte[] ExtractImage() => image;
}

public sealed class PixelBufferScope(PixelBuffer buffer)
{
    public PixelBuffer Buffer => buffer;
}

public sealed class CaptureDevice : IAsyncDisposable
{
    private readonly VideoCharacteristics _ch;
    private readonly BoundedChannelOptions _queue;
    private readonly Action<PixelBufferScope> _frameArrived;
    private CancellationTokenSource? _run;
    private Task _loops = Task.CompletedTask;

    internal CaptureDevice(VideoCharacteristics ch, bool dropWhenBehind, int maxQueuedFrames, Action<PixelBufferScope> frameArrived)
    {
        _ch = ch;
        _frameArrived = frameArrived;
        _queue = new BoundedChannelOptions(Math.Max(1, maxQueuedFrames))
        {
            FullMode = dropWhenBehind ? BoundedChannelFullMode.DropOldest : BoundedChannelFullMode.Wait,
            SingleReader = true, SingleWriter = true,
        };
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        if (_run is not null) return Task.CompletedTask;
        _run = new CancellationTokenSource();
        var queue = Channel.CreateBounded<byte[]>(_queue);
        var token = _run.Token;
        _loops = Task.WhenAll(Task.Run(() => ProduceAsync(queue.Writer, token)), Task.Run(() => DeliverAsync(queue.Reader, token)));
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        var run = _run; _run = null;
        if (run is null) return;
        run.Cancel();
        try { await _loops; } catch (OperationCanceledException) { }
        finally { run.Dispose(); }
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private async Task ProduceAsync(ChannelWriter<byte[]> queue, CancellationToken ct)
    {
        var fps = _ch.FramesPerSecond;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds((double)Math.Max(1, fps.Denominator) / Math.Max(1, fps.Numerator)));
        // One surface for every frame: each frame paints all of it.
        using var surface = SKSurface.Create(new SKImageInfo(_ch.Width, _ch.Height, SKColorType.Rgba8888, SKAlphaType.Opaque));
        for (long n = 0; await timer.WaitForNextTickAsync(ct); n++)
            await queue.WriteAsync(Render(surface, _ch.Width, _ch.Height, n), ct);
    }

    private async Task DeliverAsync(ChannelReader<byte[]> queue, CancellationToken ct)
    {
        await foreach (var frame in queue.ReadAllAsync(ct))
            _frameArrived(new PixelBufferScope(new PixelBuffer(frame)));
    }

    /// <summary>Frame <paramref name="n"/>: a light gradient whose hue turns, and a skin-toned oval that sways.</summary>
    private static byte[] Render(SKSurface surface, int width, int height, long n)
    {
        var canvas = surface.Canvas;
        var hue = n % 360f;
        using (var background = new SKPaint())
        {
            background.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(width, height),
                [SKColor.FromHsv(hue, 12, 96), SKColor.FromHsv((hue + 120) % 360, 12, 86)], SKShaderTileMode.Clamp);
            canvas.DrawRect(0, 0, width, height, background);
        }
        using (var face = new SKPaint { Color = new SKColor(224, 172, 140), IsAntialias = true })
            canvas.DrawOval(width / 2f + MathF.Sin(n / 15f) * width * 0.05f, height * 0.45f, height * 0.18f, height * 0.24f, face);
        using var image = surface.Snapshot();
        using var jpeg = image.Encode(SKEncodedImageFormat.Jpeg, 85);
        return jpeg.ToArray();
    }
}
