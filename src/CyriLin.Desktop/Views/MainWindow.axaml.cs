/*
 * Wires the main window to its MainWindowViewModel. When the data context changes, it moves the
 * property-change subscription to the new view model and gives each section's view model callbacks
 * that show a modal confirmation dialog owned by this window. Button and grid handlers open file
 * pickers, camera capture and modal dialogs, then pass their results to the view model's sections.
 * Key presses go through Shortcuts for refresh, search focus and report preview. A page change
 * plays a fade-and-slide, and a delayed reset puts the page back to fully visible.
 */
using Avalonia;
using Avalonia.Controls;
using CyriLin.Core.Localization;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Microsoft.EntityFrameworkCore;
using CyriLin.Desktop.ViewModels;
using CyriLin.Enrollment.Services;
using System.ComponentModel;
using System.Diagnostics;

namespace CyriLin.Desktop.Views;

/// <summary>Code-behind for the main window — wires ViewModel dialog hooks and UI events.</summary>
public partial class MainWindow : Window
{
    private const double CollapsedMenuWidth = 80;
    private double _expandedMenuWidth = 250;
    /// <summary>
    /// Kept so the PropertyChanged subscription can be removed from the old view model when the
    /// data context changes; each handler returns early while it is null.
    /// </summary>
    private MainWindowViewModel? _vm;

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Without this unsubscribe, a replaced view model would keep calling
            // OnVmPropertyChanged on this window, and reassigning the same one would subscribe
            // twice.
            if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm = DataContext as MainWindowViewModel;
            // A data context that is not a MainWindowViewModel leaves the window unwired, and
            // every handler below then does nothing.
            if (_vm == null) return;
            _vm.PropertyChanged += OnVmPropertyChanged;
            // PropertyChanged only reports later changes, so the current menu state is applied
            // here once.
            ApplyMenuWidth(_vm.IsMenuOpen);

            // Each section gets the same callback: a modal ConfirmDialog on this window whose
            // bool? result counts as confirmed only when it is true, so closing the dialog without
            // choosing yields false.
            _vm.Enrollment.ConfirmAsync = async (title, message, ok) =>
                await new ConfirmDialog(title, message, ok).ShowDialog<bool?>(this) == true;
            _vm.Automation.ConfirmAsync = async (title, message, ok) =>
                await new ConfirmDialog(title, message, ok).ShowDialog<bool?>(this) == true;
            _vm.PushDevices.ConfirmAsync = async (title, message, ok) =>
                await new ConfirmDialog(title, message, ok).ShowDialog<bool?>(this) == true;
            _vm.Sites.ConfirmAsync = async (title, message, ok) =>
                await new ConfirmDialog(title, message, ok).ShowDialog<bool?>(this) == true;
            _vm.Employees.ConfirmAsync = async (title, message, ok) =>
                await new ConfirmDialog(title, message, ok).ShowDialog<bool?>(this) == true;
            _vm.Updates.ConfirmAsync = async (title, message, ok) =>
                await new ConfirmDialog(title, message, ok).ShowDialog<bool?>(this) == true;
            _vm.DatabaseSettings.ConfirmAsync = async (title, message, ok) =>
                await new ConfirmDialog(title, message, ok).ShowDialog<bool?>(this) == true;
            _vm.License.ConfirmAsync = async (title, message, ok) =>
                await new ConfirmDialog(title, message, ok).ShowDialog<bool?>(this) == true;
            _vm.License.OpenUrl = url =>
            {
                // Shell execute hands the URL to the operating system's default handler; a failure
                // goes to the status bar instead of propagating out of the callback.
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Exception ex) { _vm.Status.Error(ex.GetBaseException().Message); }
            };
            _vm.DatabaseMode.ConfirmAsync = async (title, message, ok) =>
                await new ConfirmDialog(title, message, ok).ShowDialog<bool?>(this) == true;
            _vm.Schedules.ConfirmAsync = async (title, message, ok) =>
                await new ConfirmDialog(title, message, ok).ShowDialog<bool?>(this) == true;
        };
    }

    private void OnEmployeesSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is DataGrid grid && _vm != null)
            _vm.Employees.SetSelection(grid.SelectedItems.OfType<EmployeeRow>());
    }

    /// <summary>
    /// Passes null in place of a user id, unlike the edit paths, which pass the selected row's
    /// UserId.
    /// </summary>
    private async void OnNewEmployee(object? sender, RoutedEventArgs e) => await EditEmployeeAsync(null);

    private async void OnEditEmployee(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        var rows = _vm.Employees.SelectedRows;
        // Exactly one selected row is required, so a null list, no selection or several rows all
        // lead to the error below.
        var row = rows != null && rows.Count == 1
            ? rows[0]
            : null;
        if (row == null)
        {
            _vm.Status.Error(L.T("Seleccione un empleado en la lista para editarlo."));
            return;
        }

        await EditEmployeeAsync(row.UserId);
    }

    private async void OnEmployeeDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Walks up from the tapped visual to its DataGridRow; taps on headers, empty space or rows
        // whose DataContext is not an EmployeeRow are ignored.
        if (_vm == null || (e.Source as Visual)?.FindAncestorOfType<DataGridRow>() is not { DataContext: EmployeeRow row })
            return;
        await EditEmployeeAsync(row.UserId);
    }

    /// <summary>
    /// Same true-only rule as the per-section callbacks, built with ContinueWith on the
    /// synchronization context captured when it is called, so it has to be called on the UI thread.
    /// </summary>
    private Task<bool> ConfirmAsync(string title, string message, string ok) =>
        new ConfirmDialog(title, message, ok).ShowDialog<bool?>(this).ContinueWith(t => t.Result == true,
            TaskScheduler.FromCurrentSynchronizationContext());

    private async void OnExportAudit(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // The suggested name carries the local date and time as yyyyMMdd_HHmm, and only .xlsx
        // files are offered.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = L.T("Exportar bitácora"),
            SuggestedFileName = $"bitacora_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
            DefaultExtension = "xlsx",
            FileTypeChoices = new FilePickerFileType[] { new("Excel") { Patterns = ["*.xlsx"] } }
        });
        // A cancelled picker yields null, and nothing is exported.
        if (file is null) return;
        await _vm.Status.RunAsync(async () =>
        {
            // The write stream is disposed only after ExportAsync completes.
            await using var stream = await file.OpenWriteAsync();
            await _vm.Audit.ExportAsync(stream);
        });
    }

    private async void OnPickLogo(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L.T("Elegir logo"),
            AllowMultiple = false,
            FileTypeFilter = new FilePickerFileType[]
            {
                new(L.T("Imagen")) { Patterns = ["*.png", "*.jpg", "*.jpeg"] }
            }
        });
        // A cancelled picker yields an empty list.
        if (files.Count == 0) return;
        await _vm.Status.RunAsync(async () =>
        {
            await using var s = await files[0].OpenReadAsync();
            // The whole image is copied into memory because LoadLogo takes a byte array.
            using var ms = new MemoryStream();
            await s.CopyToAsync(ms);
            _vm.Company.LoadLogo(ms.ToArray());
        });
    }

    private async void OnUsbEnroll(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // The scanner is given as a factory; a null result is reported as no employee being
        // chosen.
        var dlg = _vm.Enrollment.CreateUsbEnroll(() => new Enrollment.Usb.ZkFingerSdkScanner());
        if (dlg == null)
        {
            _vm.Status.Error(L.T("Elija un empleado."));
            return;
        }

        var win = new UsbEnrollDialog { DataContext = dlg };
        await win.ShowDialog(this);
    }

    private async void OnFacePhoto(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        if (_vm.Enrollment.Selected is not { } emp)
        {
            _vm.Status.Error(L.T("Elija un empleado."));
            return;
        }

        var dlg = new FacePhotoViewModel(emp.UserId, emp.Name);
        var win = new FacePhotoDialog { DataContext = dlg };
        // Saving needs both an OK result and a produced photo; cancel or no result leaves
        // enrollment untouched.
        if (await win.ShowDialog<bool?>(this) != true || dlg.Result == null) return;
        await _vm.Enrollment.SaveFacePhotoAsync(dlg.Result.Jpeg);
    }

    private async void OnFaceCamera(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        if (_vm.Enrollment.Selected is not { } emp)
        {
            _vm.Status.Error(L.T("Elija un empleado."));
            return;
        }

        // The camera window comes first, and its photo is then loaded into the same review dialog
        // used by OnFacePhoto.
        var cam = new CameraCaptureWindow();
        if (await cam.ShowDialog<bool?>(this) != true || cam.Photo == null) return;

        var dlg = new FacePhotoViewModel(emp.UserId, emp.Name);
        dlg.Load(cam.Photo, L.T("cámara"));
        var win = new FacePhotoDialog { DataContext = dlg };
        if (await win.ShowDialog<bool?>(this) != true || dlg.Result == null) return;
        await _vm.Enrollment.SaveFacePhotoAsync(dlg.Result.Jpeg);
    }

    private async void OnDeviceGroups(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // The groups dialog uses this window's ConfirmAsync, and each Changed event re-runs the
        // employee search so the grid shows updated groups.
        var groups = new DeviceGroupsViewModel(_vm.Db, _vm.Status, ConfirmAsync);
        groups.Changed += () => _vm.Employees.SearchAsync();
        await groups.LoadAsync();
        await new DeviceGroupsDialog { DataContext = groups }.ShowDialog(this);
    }

    private async void OnEmployeeDevices(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // A local copy, so the code after the awaits works on one view model even if the data
        // context changes meanwhile.
        var vm = _vm;

        var rows = vm.Employees.SelectedRows;
        if (rows.Count == 0)
        {
            vm.Status.Error(L.T("Seleccione uno o más empleados en la lista."));
            return;
        }

        var dlg = new EmployeeDevicesViewModel(rows);
        // Loading and saving each use their own short-lived context, so no context stays open
        // while the dialog is shown.
        await using (var ctx = await vm.Db.CreateDbContextAsync())
            await dlg.LoadAsync(ctx);

        // Any result but OK leaves every assignment unchanged.
        if (await new EmployeeDevicesDialog { DataContext = dlg }.ShowDialog<bool?>(this) != true) return;

        var removed = new Dictionary<string, IReadOnlyList<int>>();
        Dictionary<int, string> names;
        await using (var ctx = await vm.Db.CreateDbContextAsync())
        {
            // The same checked devices and groups are applied to every selected employee, and the
            // device ids that SetAsync returns are kept per user id.
            foreach (var r in rows)
                removed[r.UserId] = await DeviceAssignments.SetAsync(ctx, r.UserId, dlg.CheckedDevices, dlg.CheckedGroups);
            // Maps device id to name so the confirmation can list devices by name.
            names = await ctx.Devices.ToDictionaryAsync(d => d.Id, d => d.Name);
        }

        // The grid is refreshed before the question so it already shows the saved assignment.
        await vm.Employees.SearchAsync();

        // Only employees with at least one returned device id need removal from devices.
        var leaving = removed.Where(kv => kv.Value.Count > 0).ToList();
        if (leaving.Count == 0)
        {
            vm.Status.Info(L.F("Relojes asignados a {0} empleado(s).", rows.Count));
            return;
        }

        // Device ids are merged across employees and deduplicated; for example, one employee with
        // ids 1 and 2 and another with id 2 give the names of devices 1 and 2, and an id missing
        // from the map shows as "?".
        var ids = string.Join(", ", leaving.SelectMany(kv => kv.Value).Distinct().Select(id => names.GetValueOrDefault(id, "?")));
        if (!await ConfirmAsync(
                L.T("Quitar de relojes"),
                L.F("{0} empleado(s) ya no van a: {1}. ¿Borrarlos ahora de esos relojes? (sus huellas quedan guardadas en la app)", leaving.Count, ids),
                L.T("Borrar de los relojes")))
        {
            // Declining keeps the saved assignment and only skips removal from the devices.
            vm.Status.Info(L.T("Asignación guardada. No se borró a nadie de los relojes."));
            return;
        }

        await vm.Status.RunAsync(async () =>
        {
            // Counts are per device across all employees; for example, two employees with two
            // devices each and one device not succeeding give ok 3 and fail 1.
            int ok = 0, fail = 0;
            foreach (var (userId, deviceIds) in leaving)
            {
                var report = await vm.Enrollment.RemoveFromDevicesAsync(userId, deviceIds);
                ok += report.Devices.Count(d => d.Success);
                fail += report.Devices.Count(d => !d.Success);
            }
            if (fail == 0) vm.Status.Info(L.F("Borrado de {0} reloj(es) correctamente.", ok));
            else vm.Status.Error(L.F("Borrado en {0} reloj(es); {1} no respondieron (vea la bitácora de enrolamiento).", ok, fail));
            // Refreshes again so the grid reflects the removals.
            await vm.Employees.SearchAsync();
        });
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        TaskbarIcon.Apply(this);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys already handled by a focused child control are not treated as shortcuts.
        if (e.Handled || _vm == null) return;

        switch (Shortcuts.ActionFor(e.Key, e.KeyModifiers))
        {
            case Shortcuts.Action.Refresh:
                // CanExecute is checked first, but the key is marked handled either way.
                if (_vm.RefreshPageCommand.CanExecute(null)) _vm.RefreshPageCommand.Execute(null);
                e.Handled = true;
                break;
            case Shortcuts.Action.Search:
                {
                    // Focuses the first visible TextBox with the "search" class and selects its
                    // text; the key is consumed even when no such box exists.
                    var box = Shortcuts.FirstVisible<TextBox>(this, t => t.Classes.Contains("search"));
                    if (box != null)
                    {
                        box.Focus();
                        box.SelectAll();
                    }
                    e.Handled = true;
                    break;
                }
            case Shortcuts.Action.Preview:
                // When both report views are visible, the inconsistency view takes precedence over
                // the attendance view.
                if (Shortcuts.FirstVisible<InconsistencyReportsView>(this, null) is { } inc)
                    inc.OnPreview(null, new RoutedEventArgs());
                else if (Shortcuts.FirstVisible<AttendanceReportsView>(this, null) is { } att)
                    att.OnPreview(null, new RoutedEventArgs());
                e.Handled = true;
                break;
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The two property checks are independent; one notification triggers at most one of them.
        if (e.PropertyName == nameof(MainWindowViewModel.IsMenuOpen) && _vm != null)
            ApplyMenuWidth(_vm.IsMenuOpen);
        if (e.PropertyName == nameof(MainWindowViewModel.SelectedPage))
            AnimatePageIn();
    }

    /// <summary>
    /// Fade-and-slide animation that plays when the page host receives new
    /// content (i.e. SelectedPage changes). The transition set is attached
    /// lazily on first call.
    /// </summary>
    private void AnimatePageIn()
    {
        // The transition set is created only once and reused by later calls.
        if (PageHost.Transitions is null)
        {
            PageHost.Transitions = new Avalonia.Animation.Transitions
            {
                new Avalonia.Animation.DoubleTransition
                {
                    Property = Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(220),
                    Easing = new Avalonia.Animation.Easings.CubicEaseOut()
                },
                new Avalonia.Animation.TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(220),
                    Easing = new Avalonia.Animation.Easings.CubicEaseOut()
                }
            };
        }

        var saved = PageHost.Transitions;

        // Snap to offset-and-faded without animating so the user never sees
        // the old page briefly while the new one is fading in.
        PageHost.Transitions = null;
        PageHost.Opacity = 0;
        PageHost.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("translateY(10px)");
        // Restoring the transitions before the posted update makes the move to opacity 1 and
        // offset 0 animate.
        PageHost.Transitions = saved;

        // Next frame: animate to the final state.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            PageHost.Opacity = 1;
            // Posted at Render priority, so these end values are set after the snapped start state
            // has been applied.
            PageHost.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("translateY(0px)");
        }, Avalonia.Threading.DispatcherPriority.Render);

        // Belt & suspenders: if the window is mid state-transition (minimise,
        // restore, DPI change) the animation can finish on a torn render tree
        // and leave the page invisible. Force-reset after the animation has
        // had time to settle.
        Avalonia.Threading.DispatcherTimer.RunOnce(EnsurePageVisible, TimeSpan.FromMilliseconds(500));
    }

    /// <summary>
    /// Instantly pops the page host to opacity 1 with no animation, recovering
    /// from any animation that finished while the window was hidden / minimised.
    /// </summary>
    public void EnsurePageVisible()
    {
        // Detaching and restoring the transitions around the assignments makes this reset instant
        // rather than animated.
        var saved = PageHost.Transitions;
        PageHost.Transitions = null;
        PageHost.Opacity = 1;
        // Clearing the transform removes any leftover offset instead of animating it back to zero.
        PageHost.RenderTransform = null;
        PageHost.Transitions = saved;
    }
}
