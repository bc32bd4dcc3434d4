/*
 * Handles the main window's sidebar width and its file import and export actions. Each file
 * handler first checks that the DataContext is a MainWindowViewModel and that a TopLevel exists.
 * It then asks the platform storage provider for a file and passes the opened stream to the view
 * model's Enrollment, Reports or Attendance part, reporting through its Status. Import loops
 * between reading the chosen file into a preview and showing a modal dialog until the user stops
 * choosing reload. The sidebar helper keeps the last expanded column width in a field, so
 * collapsing and reopening restores it.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CyriLin.Core.Localization;
using CyriLin.Desktop.ViewModels;
using CyriLin.Enrollment.Import;
namespace CyriLin.Desktop.Views;
public partial class MainWindow : Window
{
    /// <summary>
    /// Collapsing sets the minimum, maximum and width to CollapsedMenuWidth and disables the
    /// splitter, so the narrow column cannot be dragged wider. Opening restores the 180 to 420
    /// range and the remembered width.
    /// </summary>
    private void ApplyMenuWidth(bool open)
    {
        var column = ShellGrid.ColumnDefinitions[0];
        if (open)
        {
            column.MinWidth = 180;
            column.MaxWidth = 420;
            column.Width = new GridLength(_expandedMenuWidth);
            SidebarSplitter.IsEnabled = true;
            return;
        }

        // Only a width larger than the collapsed size is stored, so collapsing an already
        // collapsed column keeps the earlier value. For example, a column dragged to 300 reopens
        // at 300.
        if (column.ActualWidth > CollapsedMenuWidth)
        {
            _expandedMenuWidth = column.ActualWidth;
        }
        column.MinWidth = CollapsedMenuWidth;
        column.MaxWidth = CollapsedMenuWidth;
        column.Width = new GridLength(CollapsedMenuWidth);
        SidebarSplitter.IsEnabled = false;
    }

    private async void OnImportEmployees(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L.T("Importar empleados"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(L.T("Excel o CSV")) { Patterns = new[] { "*.xlsx", "*.csv" } },
                new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx" } },
                new FilePickerFileType("CSV") { Patterns = new[] { "*.csv" } },
            },
        });
        // An empty result means the picker was cancelled, so nothing is read.
        if (files.Count == 0) return;

        // El archivo se relee del disco en cada recarga y se muestra una vista previa antes de guardar.
        var file = files[0];
        ImportPreviewViewModel preview;
        ImportChoice choice;
        do
        {
            try
            {
                // The stream is opened anew on each pass and disposed before the dialog opens, so
                // every reload reads the file's current contents.
                await using var stream = await file.OpenReadAsync();
                preview = await vm.Enrollment.PreviewImportAsync(stream, file.Name);
            }
            catch (Exception ex)
            {
                // Any read or preview failure ends the import with a status message, and
                // ApplyImportAsync is never reached.
                vm.Status.Error(L.F("No se pudo leer {0}: {1} (si está abierto en Excel, guárdelo y ciérrelo).",
                    file.Name, ex.GetBaseException().Message));
                return;
            }
            if (preview.Rows.Count == 0)
            {
                vm.Status.Error(L.F("{0} no tiene filas para importar.", file.Name));
                return;
            }
            // A dialog closed without a result returns null, which GetValueOrDefault turns into
            // the enum's default value.
            choice = (await new ImportDialog { DataContext = preview }.ShowDialog<ImportChoice?>(this))
                     .GetValueOrDefault();
        }
        while (choice == ImportChoice.Reload);

        // Saving needs both the Save choice and a valid preview; any other outcome skips
        // ApplyImportAsync.
        if (choice == ImportChoice.Save && preview.IsValid)
        {
            await vm.Enrollment.ApplyImportAsync(preview);
        }
    }

    private async void OnDownloadTemplate(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = CyriLin.Core.Localization.L.T("Guardar plantilla de empleados"),
            SuggestedFileName = CyriLin.Core.Localization.L.T("plantilla-usuarios.xlsx"),
            DefaultExtension = "xlsx",
            FileTypeChoices = new[] { new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx" } } },
        });
        if (file is null) return;

        // The template write and the confirmation run in the same lambda, so the info message
        // appears only after WriteTemplate returns.
        await vm.Status.RunAsync(async () =>
        {
            await using var stream = await file.OpenWriteAsync();
            EmployeeImport.WriteTemplate(stream);
            vm.Status.Info(CyriLin.Core.Localization.L.F("Plantilla guardada: {0}. Llénela y use \"Importar desde Excel…\".",
                file.Name));
        });
    }

    /// <summary>
    /// Both report menu items share ExportReport and differ only in the excel flag.
    /// </summary>
    private void OnExportReportExcel(object? sender, RoutedEventArgs e) => ExportReport(true);

    private void OnExportReportCsv(object? sender, RoutedEventArgs e) => ExportReport(false);

    private async void ExportReport(bool excel)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        // The extension keeps its dot for the suggested file name and drops it for
        // DefaultExtension, so ".xlsx" becomes "xlsx".
        var extension = excel ? ".xlsx" : ".csv";
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = L.T("Exportar reporte"),
            SuggestedFileName = vm.Reports.SuggestedFileName(extension),
            DefaultExtension = extension.TrimStart('.'),
            FileTypeChoices = new[] { excel
                ? new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx" } }
                : new FilePickerFileType("CSV") { Patterns = new[] { "*.csv" } } },
        });
        if (file is null) return;

        await vm.Status.RunAsync(async () =>
        {
            // The stream is opened and disposed inside the RunAsync lambda, so the export finishes
            // before the file is released.
            await using var stream = await file.OpenWriteAsync();
            await vm.Reports.ExportAsync(stream, excel);
        });
    }

    private async void OnExportCsv(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = L.T("Exportar marcas"),
            SuggestedFileName = L.F("marcas_{0:yyyyMMdd_HHmm}.csv", DateTime.Now),
            DefaultExtension = "csv",
            FileTypeChoices = new[] { new FilePickerFileType("CSV") { Patterns = new[] { "*.csv" } } },
        });
        if (file is null) return;

        await vm.Status.RunAsync(async () =>
        {
            await using var stream = await file.OpenWriteAsync();
            await vm.Attendance.ExportCsvAsync(stream);
        });
    }
}
