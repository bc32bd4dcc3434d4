/*
 * Turns a report table from the view model into grid columns, colours each grid row by its row
 * style, and sends the report to a preview window, an email draft or an exported file. Columns are
 * rebuilt from the view model's TableChanged event, which is subscribed to whenever the data
 * context changes. The preview, email and export handlers all ask the same view model for the PDF
 * document, title or suggested file name. An export failure is shown on the main window's status
 * when that window's data context allows it.
 */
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

namespace CyriLin.Desktop.Views
{
    public partial class AttendanceReportsView : UserControl
    {
        static readonly IBrush WarningBrush = SolidColorBrush.Parse("#FFF3CD");
        static readonly IBrush ErrorBrush = SolidColorBrush.Parse("#FDE2E1");
        static readonly IBrush SubtotalBrush = SolidColorBrush.Parse("#E8EDF5");
        static readonly IBrush TotalBrush = SolidColorBrush.Parse("#CBD5E1");
        AttendanceReportsViewModel? _vm;

        public AttendanceReportsView()
        {
            InitializeComponent();
            DataContextChanged += (_, _) =>
            {
                // Unhook the previous view model first, so a replaced view model can no longer
                // rebuild this grid.
                if (_vm is not null) _vm.TableChanged -= BuildColumns;
                _vm = DataContext as AttendanceReportsViewModel;
                if (_vm is not null) _vm.TableChanged += BuildColumns;
            };
        }

        /// <summary>
        /// Every call discards the existing columns, so the grid's columns follow only the newest
        /// table.
        /// </summary>
        void BuildColumns(ReportTable t)
        {
            ReportGrid.Columns.Clear();
            for (var i = 0; i < t.Columns.Count; i++)
            {
                var c = t.Columns[i];
                // Copy the counter because the cell lambda runs later, and capturing i would give
                // every column the value it has after the loop ends.
                var index = i;
                var align = c.Align == ColumnAlign.Right ? HorizontalAlignment.Right
                          : c.Align == ColumnAlign.Center ? HorizontalAlignment.Center
                          : HorizontalAlignment.Left;
                // Width is the larger of 1.15 times the column width and 9 units per letter of the
                // header's longest word plus 42. For example, width 10 and header "Horas
                // trabajadas" give max(11.5, 10·9+42) = 132. An empty header still gives 42.
                ReportGrid.Columns.Add(new DataGridTemplateColumn
                {
                    Header = new TextBlock
                    {
                        Text = c.Header,
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 12
                    },
                    // Ancho generoso del informe: se deriva del ancho en caracteres del texto (PDF/Excel).
                    Width = new DataGridLength(Math.Max(c.Width * 1.15,
                        c.Header.Split(' ').Max(w => w.Length) * 9.0 + 42)),
                    CellTemplate = new FuncDataTemplate<ReportRowView>((row, _) => new TextBlock
                    {
                        Text = row is not null && index < row.Cells.Count ? row.Cells[index] : "",
                        HorizontalAlignment = align,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(8, 0),
                        TextTrimming = TextTrimming.CharacterEllipsis
                    })
                });
            }
        }

        /// <summary>
        /// Every style property is either set or cleared here, so a row container reused for
        /// another row does not keep the previous row's look. Unknown styles fall back to no
        /// background.
        /// </summary>
        void OnLoadingRow(object? sender, DataGridRowEventArgs e)
        {
            if (e.Row.DataContext is not ReportRowView row) return;
            e.Row.Background = row.Style switch
            {
                RowStyle.Warning => WarningBrush,
                RowStyle.Error => ErrorBrush,
                RowStyle.Subtotal => SubtotalBrush,
                RowStyle.Total => TotalBrush,
                _ => null
            };
            // Sobre fondos de color el texto va en negro; las filas normales conservan el color del tema.
            if (row.Style == RowStyle.Normal) e.Row.ClearValue(ForegroundProperty);
            else e.Row.Foreground = Brushes.Black;
            e.Row.FontWeight = row.Style is RowStyle.Subtotal or RowStyle.Total
                ? FontWeight.Bold : FontWeight.Normal;
        }

        void OnExportExcel(object? sender, RoutedEventArgs e) => Export(false);

        void OnExportPdf(object? sender, RoutedEventArgs e) => Export(true);

        /// <summary>Vista previa dentro de la app: abre la ventana con el PDF del reporte.</summary>
        public async void OnPreview(object? sender, RoutedEventArgs e)
        {
            // A null document or a missing window ends the call silently. A non-null document also
            // means _vm is not null.
            var doc = _vm?.BuildPdf();
            if (doc is null || TopLevel.GetTopLevel(this) is not Window owner) return;
            await new PdfPreviewWindow(doc, _vm!.ReportTitle, _vm.SuggestedFileName(".pdf")).ShowDialog(owner);
        }

        /// <summary>Guarda el PDF para el correo y abre el cliente de correo.</summary>
        void OnMail(object? sender, RoutedEventArgs e)
        {
            var doc = _vm?.BuildPdf();
            if (doc is null) return;
            // Same guard as in the preview: the document exists only when _vm does.
            var path = MailHelper.SaveForMail(doc, _vm!.SuggestedFileName(".pdf"));
            MailHelper.OpenMail(path, _vm.ReportTitle);
        }

        /// <summary>
        /// The pdf flag chooses the extension, the picker filter and the export format together.
        /// </summary>
        async void Export(bool pdf)
        {
            if (_vm is null || TopLevel.GetTopLevel(this) is not { } top) return;
            var ext = pdf ? ".pdf" : ".xlsx";
            var f = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = L.T("Exportar reporte"),
                SuggestedFileName = _vm.SuggestedFileName(ext),
                DefaultExtension = ext.TrimStart('.'),
                FileTypeChoices = new[]
                {
                    pdf ? new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } }
                        : new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx" } }
                }
            });
            // A null result means the user cancelled the picker, so nothing is written.
            if (f is null) return;
            try
            {
                // The stream is disposed when the export finishes, including when it throws.
                await using var s = await f.OpenWriteAsync();
                await _vm.ExportAsync(s, pdf);
            }
            catch (Exception ex)
            {
                // Shows only the innermost exception's message. If the top level's data context is
                // not the main view model, the error is dropped.
                if (top.DataContext is MainWindowViewModel main) main.Status.Error(ex.GetBaseException().Message);
            }
        }
    }
}
