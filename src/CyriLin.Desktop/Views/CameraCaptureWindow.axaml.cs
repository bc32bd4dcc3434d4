/*
 * Shows a live camera preview inside a passport-style frame and lets the user freeze one frame and
 * return it as encoded image bytes. Opening the window enumerates usable cameras and selects the
 * first one, which starts a device through the combo box's selection handler. The capture callback
 * keeps the newest frame and posts throttled preview updates to the UI thread. Capture and Retake
 * toggle a frozen flag that both the callback and the buttons read. A generation counter makes
 * StopAsync cancel any device that is still opening, including when the window closes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using FlashCap;
using CyriLin.Core;

namespace CyriLin.Desktop.Views;

// Modal de captura fotográfica por cámara: vista en vivo dentro de un frame estilo
// pasaporte con óvalo, botones Capturar / Repetir / Usar foto / Cancelar. Al confirmar,
// Photo queda con la imagen capturada. Si no se usa,
// vuelve el llamador sin tocar nada.
public sealed class CameraCaptureWindow : Window
{
    private readonly Image _preview;
    private readonly TextBlock _status;
    private ComboBox _cameras;
    private IconButton _capture;
    private IconButton _retake;
    private IconButton _use;
    private CaptureDevice? _device;
    private List<CaptureDeviceDescriptor> _descriptors = new();
    /// <summary>
    /// Newest frame from the device while live; once frozen it keeps the captured frame, and "Use
    /// photo" copies it into Photo.
    /// </summary>
    private byte[]? _lastFrame;
    /// <summary>
    /// When true, the callback stops replacing _lastFrame and skips preview updates, so the
    /// captured image stays on screen.
    /// </summary>
    private bool _frozen;
    /// <summary>
    /// TickCount64 value of the last preview update, used to throttle redraws.
    /// </summary>
    private long _lastShown;
    /// <summary>
    /// Incremented by every StopAsync; StartAsync compares it after the await on OpenAsync to
    /// detect that it was superseded.
    /// </summary>
    private int _generation;

    /// <summary>
    /// Set only by the "Use photo" button just before Close(true); stays null on cancel or close.
    /// </summary>
    public byte[]? Photo { get; private set; }

    public CameraCaptureWindow()
    {
        Title = Core.Localization.L.T("Tomar foto con la cámara"); Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new System.Uri("avares://CyriLin/Assets/cyrilin.ico")));
        Width = 520; Height = 700; CanResize = false; ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _preview = new Image { Stretch = Stretch.UniformToFill };
        _status = new TextBlock { Classes = { "caption" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        _cameras = new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        _capture = new IconButton { Icon = "face", IconBrush = Brush.Parse("#2563EB"), Text = Core.Localization.L.T("Capturar"), Classes = { "accent" }, IsEnabled = false };
        _retake = new IconButton { Icon = "refresh", IconBrush = Brush.Parse("#F59E0B"), Text = Core.Localization.L.T("Repetir"), IsEnabled = false };
        _use = new IconButton { Icon = "check", IconBrush = Brush.Parse("#22C55E"), Text = Core.Localization.L.T("Usar foto"), IsEnabled = false };
        var cancel = new IconButton { Icon = "x", IconBrush = Brush.Parse("#64748B"), Text = Core.Localization.L.T("Cancelar") };

        _capture.Click += (_, _) => Capture();
        _retake.Click += (_, _) => Retake();
        _use.Click += (_, _) => { Photo = _lastFrame; Close(true); };
        cancel.Click += (_, _) => Close(false);
        // Also fires when OpenCamerasAsync sets SelectedIndex to 0, which is how the first camera
        // starts.
        _cameras.SelectionChanged += async (_, _) => await StartAsync(_cameras.SelectedIndex);

        // Marco estilo pasaporte: frame del preview con óvalo punteado y texto abajo.
        var oval = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 210, Height = 280, Stroke = Brushes.White, StrokeThickness = 3,
            StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 4, 3 },
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 70, 0, 0),
        };
        var helper = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#99000000"), 1),
            Padding = new Avalonia.Thickness(8, 4),
            CornerRadius = new Avalonia.CornerRadius(6),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
            Margin = new Avalonia.Thickness(0, 0, 0, 12),
            Child = new TextBlock { Text = Core.Localization.L.T("Ponga la cara dentro del óvalo, de frente y con buena luz"), Foreground = Brushes.White, FontSize = 12 }
        };
        var frame = new Border
        {
            Width = 270, Height = 480, CornerRadius = new Avalonia.CornerRadius(10), ClipToBounds = true,
            Background = Brushes.Black,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Child = new Panel { Children = { _preview, oval, helper } },
        };

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(18, 14), Spacing = 8,
            Children =
            {
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10,
                    Children =
                    {
                        new Image { Source = NavIcons.Get("face"), Width = 30, Height = 30 },
                        new TextBlock { Text = Title, Classes = { "h2" }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                    }
                },
                _cameras, frame, _status,
                new WrapPanel
                {
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    Children = { _capture, _retake, _use, cancel }
                },
            }
        };

        Opened += async (_, _) => await OpenCamerasAsync();
        // Stops and releases the device when the window closes; the generation bump also discards
        // a device that is still opening.
        Closed += async (_, _) => await StopAsync();
    }

    private async Task OpenCamerasAsync()
    {
        try
        {
            var devices = new CaptureDevices();
            // Keeps only devices that report at least one characteristic with a known pixel
            // format, so Pick always finds a candidate.
            _descriptors = devices.EnumerateDescriptors().Where(d => d.Characteristics.Any(c => c.PixelFormat != PixelFormats.Unknown)).ToList();
            if (_descriptors.Count == 0)
            {
                _status.Text = Core.Localization.L.T("No se encontró ninguna cámara en esta PC."); return;
            }
            _cameras.ItemsSource = _descriptors.Select(d => d.Name).ToList();
            // The selector is hidden when there is a single camera, but it is still used to start
            // it.
            _cameras.IsVisible = _descriptors.Count > 1;
            _cameras.SelectedIndex = 0;
        }
        catch (System.Exception e)
        {
            Services.ErrorLog.Write("Camera", e);
            _status.Text = Core.Localization.L.F("No se pudo abrir la cámara: {0}", e.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Chooses the format whose pixel count is closest to 1280×720, and among ties prefers rates of
    /// 30 fps or less (key 0 sorts first). Example: 1280×720 scores 0, while 1920×1080 scores
    /// 2073600 − 921600 = 1152000.
    /// </summary>
    private static VideoCharacteristics Pick(CaptureDeviceDescriptor d)
        => d.Characteristics
            .Where(c => c.PixelFormat != PixelFormats.Unknown)
            .OrderBy(c => System.Math.Abs(c.Width * c.Height - 1280 * 720))
            .ThenBy(c => (double)c.FramesPerSecond.Numerator / System.Math.Max(1, c.FramesPerSecond.Denominator) > 30 ? 1 : 0)
            .First();

    /// <summary>
    /// Ignores indexes out of range, such as −1 when the selection is cleared, and stops any
    /// running device before opening the chosen one.
    /// </summary>
    private async Task StartAsync(int index)
    {
        if (index < 0 || index >= _descriptors.Count) return;
        await StopAsync();
        // Read after StopAsync has already incremented the counter, so only a later stop or start
        // changes it.
        var gen = _generation;
        try
        {
            var d = _descriptors[index];
            var ch = Pick(d);
            _status.Text = Core.Localization.L.F("Cámara: {0} ({1}×{2}).", d.Name, ch.Width, ch.Height);
            // The callback posts its bitmap work to the UI thread rather than touching controls
            // directly.
            var dev = await d.OpenAsync(ch, TranscodeFormats.Auto, true, 3, scope =>
            {
                var bytes = scope.Buffer.ExtractImage();
                // While frozen, the captured frame is kept and newer frames are dropped.
                _lastFrame = _frozen ? _lastFrame : bytes;
                var now = System.Environment.TickCount64;
                // Limits preview decoding to one frame per 80 ms, about 12 per second.
                if (_frozen || now - _lastShown < 80) { return; }
                _lastShown = now;
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // Checked again because Capture may have frozen the view between the post and
                    // this run.
                    if (_frozen) { return; }
                    try
                    {
                        var old = _preview.Source as Bitmap;
                        _preview.Source = new Bitmap(new System.IO.MemoryStream(bytes));
                        // Disposes the previous bitmap only after the new one is assigned, so the
                        // Image never holds a disposed source.
                        old?.Dispose();
                    }
                    catch { /* frame incompleto: se omite */ }
                });
            });
            // Another stop or start happened during OpenAsync, so this device is released instead
            // of being installed.
            if (gen != _generation)
            {
                try { await dev.DisposeAsync(); } catch { /* ya liberada */ }
                return;
            }
            _device = dev;
            await dev.StartAsync();
            _capture.IsEnabled = true;
        }
        catch (System.Exception e)
        {
            Services.ErrorLog.Write("Camera", e);
            _status.Text = Core.Localization.L.F("No se pudo abrir la cámara: {0}", e.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Does nothing until at least one frame has arrived. It freezes the view on _lastFrame and
    /// switches the buttons to Retake and Use.
    /// </summary>
    private void Capture()
    {
        if (_lastFrame is null) return;
        _frozen = true;
        try { _preview.Source = new Bitmap(new System.IO.MemoryStream(_lastFrame)); } catch { /* el frame vigente ya está mostrándose */ }
        _capture.IsEnabled = false; _retake.IsEnabled = _use.IsEnabled = true;
        _status.Text = Core.Localization.L.T("Foto tomada. Si se ve bien, pulse \"Usar foto\"; si no, \"Repetir\".");
    }

    /// <summary>
    /// Clearing the flag lets the callback resume updating _lastFrame and the preview.
    /// </summary>
    private void Retake()
    {
        _frozen = false;
        _capture.IsEnabled = true; _retake.IsEnabled = _use.IsEnabled = false;
        _status.Text = Core.Localization.L.T("Vista en vivo: ponga la cara dentro del óvalo y pulse Capturar.");
    }

    /// <summary>
    /// Clears the field before awaiting, so a second call does not stop the same device twice. Stop
    /// and dispose failures are ignored so that closing always completes.
    /// </summary>
    private async Task StopAsync()
    {
        var d = _device; _device = null;
        _generation++;
        if (d is null) return;
        try { await d.StopAsync(); } catch { /* cámara ya cerrada o desconectada */ }
        try { await d.DisposeAsync(); } catch { /* ya liberada */ }
    }
}
