using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CyriLin.Core.Localization;
using CyriLin.Data.Reports;
using CyriLin.Desktop.ViewModels;
using QuestPDF.Infrastructure;

namespace CyriLin.Desktop.Views;

/// <summary>
/// Reporte de inconsistencias: grilla con subtotales y total, exportación a
/// Excel y PDF con vista previa y envío por correo, y filtros con nombre que
/// se guardan y se eliminan.
/// </summary>
public partial class InconsistencyReportsView : UserControl
{
    // Colores informativos fijos (no se adaptan al tema, como en la planilla).
    private static readonly IBrush PendingBrush = SolidColorBrush.Parse("#FFF59D");
    private static readonly IBrush PendingText = SolidColorBrush.Parse("#C62828");
    private static readonly IBrush SubtotalBrush = SolidColorBrush.Parse("#E8EDF5");
    private static readonly IBrush TotalBrush = SolidColorBrush.Parse("#CBD5E1");

    private InconsistencyReportsViewModel? _vm;

    public InconsistencyReportsView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Detach from the previous view model first, so a replaced view model can no longer
            // rebuild this grid when its table changes.
            if (_vm != null) _vm.TableChanged -= BuildColumns;
            _vm = DataContext as InconsistencyReportsViewModel;
            if (_vm != null) _vm.TableChanged += BuildColumns;
        };
    }

    /// <summary>
    /// Construye las columnas a partir de la tabla genérica. El ancho de cada
    /// columna sale de su ancho base y de la palabra más larga del título; los
    /// títulos llevan saltos de línea donde la tabla marca "|".
    /// </summary>
    private void BuildColumns(ReportTable t)
    {
        // The column set follows each new table, so the old columns are dropped first.
        ReportGrid.Columns.Clear();
        for (int i = 0; i < t.Columns.Count; i++)
        {
            var c = t.Columns[i];
            // The loop variable is shared by every closure in a for loop; this copy makes each
            // cell template read its own column.
            var index = i;
            var align = c.Align switch
            {
                ColumnAlign.Center => HorizontalAlignment.Center,
                ColumnAlign.Right => HorizontalAlignment.Right,
                _ => HorizontalAlignment.Left,
            };

            var header = c.Header.Replace("|", "\n");
            var longestWord = c.Header.Split('|').Max(w => w.Length);
            // For example, header "Hora|Entrada" has "Entrada" (7 letters) as its longest word,
            // giving 7 × 7.6 + 44 = 97.2; with a base width of 40 (× 1.9 = 76), the column is 97.2
            // wide.
            var headerWidth = Math.Max(c.Width * 1.9, longestWord * 7.6 + 44);

            // Cells holding "□", and cells past the end of a short row, show as blank.
            var column = new DataGridTemplateColumn
            {
                Header = new TextBlock
                {
                    Text = header,
                    TextWrapping = TextWrapping.NoWrap,
                    FontSize = 11.5,
                },
                Width = new DataGridLength(headerWidth),
                CellTemplate = new FuncDataTemplate<ReportRowView>((row, _) => new TextBlock
                {
                    Text = row is not null && index < row.Cells.Count ? (row.Cells[index] == "□" ? "" : row.Cells[index]) : "",
                    HorizontalAlignment = align,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                }),
            };
            ReportGrid.Columns.Add(column);
        }
    }

    /// <summary>Colorea subtotales y totales (gris/azul) y pendientes (amarillo).</summary>
    private void OnLoadingRow(object? sender, DataGridRowEventArgs e)
    {
        if (e.Row.DataContext is not ReportRowView row) return;
        e.Row.Background = row.Style switch
        {
            RowStyle.Warning => PendingBrush,
            RowStyle.Subtotal => SubtotalBrush,
            RowStyle.Total => TotalBrush,
            _ => null,
        };
        // Rows are reused while scrolling, so a normal row clears any colour left over from a
        // coloured row. The background and font weight are reset on every load for the same
        // reason.
        if (row.Style == RowStyle.Normal)
        {
            e.Row.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty);
        }
        else
        {
            // Las filas coloreadas llevan texto explícito (rojo en pendientes,
            // negro en el resto) para poder leerse sobre su fondo fijo.
            e.Row.Foreground = row.Style == RowStyle.Warning ? PendingText : Brushes.Black;
        }

        e.Row.FontWeight = row.Style is RowStyle.Subtotal or RowStyle.Total ? FontWeight.Bold : FontWeight.Normal;
    }

    /// <summary>
    /// Doble clic en una fila de día pendiente: abre la autorización del día
    /// con sus inconsistencias, sin ir a "Autorizaciones" en el menú.
    /// </summary>
    private async void OnRowDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (_vm is not { CanAuthorize: true }) return;
        // The dialog needs a window as its owner to open modally.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;

        // Nothing happens when no authorizable day maps to the selected row.
        var day = _vm.DayAt(ReportGrid.SelectedIndex);
        if (day is null) return;

        var (employee, date, list) = day.Value;
        if (list.Count == 0)
        {
            (owner.DataContext as MainWindowViewModel)?.Status.Info(L.T("Ese día no tiene inconsistencias pendientes."));
            return;
        }

        var reasons = await _vm.LoadReasonsAsync();
        var choice = await new AuthorizeDayDialog(
                L.F("Autorizar {0:dd/MM/yyyy} — {1}", date.ToDateTime(TimeOnly.MinValue), employee.Name), list, reasons)
            .ShowDialog<AuthorizeDayChoice?>(owner);
        // Null means the dialog was closed without choosing, so nothing is authorized.
        if (choice is null) return;

        await _vm.AuthorizeDayAsync(employee.EmployeeId, date, choice.Types, choice.Reason, choice.Minutes, choice.Unpaid, choice.Notes);
    }

    private void OnExportExcel(object? sender, RoutedEventArgs e) => Export(pdf: false);

    private void OnExportPdf(object? sender, RoutedEventArgs e) => Export(pdf: true);

    /// <summary>Abre la vista previa del PDF del reporte.</summary>
    public async void OnPreview(object? sender, RoutedEventArgs e)
    {
        var doc = _vm?.BuildPdf();
        if (doc == null || TopLevel.GetTopLevel(this) is not Window owner) return;
        // A non-null document implies _vm was set.
        await new PdfPreviewWindow(doc, _vm!.ReportTitle, _vm.SuggestedFileName(".pdf")).ShowDialog(owner);
    }

    private void OnMail(object? sender, RoutedEventArgs e)
    {
        var doc = _vm?.BuildPdf();
        if (doc == null) return;
        MailHelper.OpenMail(MailHelper.SaveForMail(doc, _vm!.SuggestedFileName(".pdf")), _vm.ReportTitle);
    }

    private async void Export(bool pdf)
    {
        if (_vm is null || TopLevel.GetTopLevel(this) is not { } top) return;
        var ext = pdf ? ".pdf" : ".xlsx";
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = L.T("Exportar reporte"),
            SuggestedFileName = _vm.SuggestedFileName(ext),
            DefaultExtension = ext.TrimStart('.'),
            FileTypeChoices = new[] { pdf
                ? new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } }
                : new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx" } } },
        });
        // Null when the user cancels the picker.
        if (file is null) return;

        // In an async void handler an unhandled exception would bring down the app, so any failure
        // is shown in the status bar instead.
        try
        {
            await using var stream = await file.OpenWriteAsync();
            await _vm.ExportAsync(stream, pdf);
        }
        catch (Exception ex)
        {
            (top.DataContext as MainWindowViewModel)?.Status.Error(ex.GetBaseException().Message);
        }
    }
}
