using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace CyriLin.Desktop.Views;

/// <summary>
/// Ventana para previsualizar el reporte con zoom y opciones para guardar el PDF o
/// enviarlo por correo (abre el cliente de correo del equipo con el archivo ya guardado y
/// listo para adjuntar; la app no envía correos por sí sola).
/// </summary>
public partial class PdfPreviewWindow : Window
{
    private readonly IDocument? _doc;
    /// <summary>Nombre de archivo sugerido para guardar/adjuntar el PDF.</summary>
    private readonly string _fileName = "reporte.pdf";
    private List<Bitmap> _pages = new();
    private int _page;
    private const double PageWidthAt100 = 1123d;

    public PdfPreviewWindow()
    {
        InitializeComponent();
    }

    public PdfPreviewWindow(IDocument doc, string title, string fileName) : this()
    {
        _doc = doc;
        _fileName = fileName;
        Title = CyriLin.Core.Localization.L.F("Vista previa: {0}", title);

        ZoomSlider.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty) ApplyZoom();
        };
        // Rendering waits until the window is shown.
        Opened += async (_, _) => await LoadAsync();
        KeyDown += OnKey;
    }

    /// <summary>Rasteriza el PDF generado en bitmaps (en segundo plano) y muestra la 1ª página.</summary>
    private async Task LoadAsync()
    {
        // Rendering runs on the thread pool, and ToList forces it to finish there so the UI thread
        // stays free; Bitmaps are built after the await, back on the UI thread.
        var bytes = await Task.Run(() => _doc!.GenerateImages(new ImageGenerationSettings { RasterDpi = 110 }).ToList());
        _pages = bytes.Select(b => new Bitmap(new System.IO.MemoryStream(b))).ToList();
        Loading.IsVisible = false;
        Show(0);
    }

    private void Show(int index)
    {
        if (_pages.Count == 0) return;
        // Clamping makes Previous on the first page and Next on the last stay put.
        _page = Math.Clamp(index, 0, _pages.Count - 1);
        PageImage.Source = _pages[_page];
        PageText.Text = CyriLin.Core.Localization.L.F("Página {0} de {1}", _page + 1, _pages.Count);
        ApplyZoom();
    }

    private void ApplyZoom()
    {
        var scale = ZoomSlider.Value / 100d;
        ZoomText.Text = $"{ZoomSlider.Value:0}%";
        // The slider can fire before pages are loaded, so the percentage updates but sizing waits.
        if (_pages.Count == 0) return;
        var bmp = _pages[_page];
        Paper.Width = PageWidthAt100 * scale;
        // Height follows the bitmap's aspect ratio because the image uses Stretch Fill. At 80%,
        // width is 1123 × 0.8 = 898.4, so a 1000×1414 page gets a height of about 1270.3.
        Paper.Height = PageWidthAt100 * scale * bmp.PixelSize.Height / bmp.PixelSize.Width;
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Right || e.Key == Key.PageDown) Show(_page + 1);
        else if (e.Key == Key.Left || e.Key == Key.PageUp) Show(_page - 1);
        else if (e.Key == Key.Add || e.Key == Key.OemPlus) ZoomSlider.Value = Math.Min(200, ZoomSlider.Value + 10);
        else if (e.Key == Key.Subtract || e.Key == Key.OemMinus) ZoomSlider.Value = Math.Max(40, ZoomSlider.Value - 10);
    }

    private void OnPrev(object? sender, RoutedEventArgs e) => Show(_page - 1);
    private void OnNext(object? sender, RoutedEventArgs e) => Show(_page + 1);
    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    /// <summary>Guarda el PDF donde el usuario elija.</summary>
    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = CyriLin.Core.Localization.L.T("Exportar reporte"),
            SuggestedFileName = _fileName,
            DefaultExtension = "pdf",
            FileTypeChoices = new[] { new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } } }
        });
        // A cancelled picker returns null. The parameterless constructor leaves _doc null, so
        // saving and mailing do nothing.
        if (file is null || _doc is null) return;
        await using var stream = await file.OpenWriteAsync();
        _doc.GeneratePdf(stream);
    }

    /// <summary>
    /// Guarda el PDF y abre el cliente de correo predeterminado del equipo para adjuntarlo.
    /// La app no envía correos por sí sola.
    /// </summary>
    private void OnMail(object? sender, RoutedEventArgs e)
    {
        if (_doc is null) return;
        MailHelper.OpenMail(MailHelper.SaveForMail(_doc, _fileName), Title ?? _fileName);
    }
}
