/*
 * Builds a fixed-width modal window listing an employee's pending inconsistencies as checkboxes,
 * with a reason picker, an optional minutes box, an unpaid flag and notes. Picking a reason
 * presets the unpaid box from that reason's paid flag, and the user can still change it
 * afterwards. Autorizar checks the minutes, then the reason, then that at least one inconsistency
 * is checked, shows the first failure beneath the form, and otherwise closes with an
 * AuthorizeDayChoice. Cancelar closes with null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data.Attendance;
using CyriLin.Data.Reports;

namespace CyriLin.Desktop.Views;

/// <summary>What the authorization dialog returns: the inconsistency types the supervisor
/// marked, plus the reason, the minutes, whether it is unpaid and the notes.</summary>
public sealed record AuthorizeDayChoice(IReadOnlyList<InconsistencyType> Types,
    AuthorizationReason Reason, int? Minutes, bool Unpaid, string? Notes);

/// <summary>Authorize a day: the supervisor checks which of the employee's pending
/// inconsistencies the permission covers, picks the reason, the minutes and
/// the goce.</summary>
public sealed class AuthorizeDayDialog : Window
{
    /// <summary>
    /// Pairs each checkbox with the inconsistency type it stands for, so the OK handler collects
    /// the checked types without parsing label text.
    /// </summary>
    private readonly List<(CheckBox Check, InconsistencyType Type)> _checks = [];
    private readonly ComboBox _reason = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox _minutes = new() { Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly CheckBox _unpaid = new() { Content = L.T("Sin goce de sueldo") };
    private readonly TextBox _notes = new() { MaxLength = 200 };
    private readonly TextBlock _error = new() { Classes = { "fieldError" }, IsVisible = false };

    public AuthorizeDayDialog() { }

    public AuthorizeDayDialog(string title, IReadOnlyList<Inconsistency> pending,
        IReadOnlyList<AuthorizationReason> reasons)
    {
        Title = title;
        Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://CyriLin/Assets/cyrilin.ico")));
        Width = 480; SizeToContent = SizeToContent.Height; CanResize = false;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(22, 18), Spacing = 6 };
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                new Avalonia.Controls.Image { Source = NavIcons.Get("authorize"), Width = 32, Height = 32 },
                new TextBlock
                {
                    Text = title, Classes = { "h2" }, VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap, MaxWidth = 380,
                },
            },
        });
        panel.Children.Add(new TextBlock { Text = L.T("Inconsistencias pendientes"),
            Classes = { "caption" }, Margin = new Thickness(0, 8, 0, 0) });
        // Every pending item starts checked, so by default the authorization covers all of them.
        foreach (var i in pending)
        {
            // The label joins code, name and duration; the duration part is blank when the item
            // has no minutes.
            var check = new CheckBox { IsChecked = true, Content = $"{i.Code}  {i.Name}  {DurationText(i)}" };
            _checks.Add((check, i.Type));
            panel.Children.Add(check);
        }
        panel.Children.Add(new TextBlock { Text = L.T("Motivo"), Classes = { "caption" },
            Margin = new Thickness(0, 8, 0, 0) });
        // The items are built from reasons in the same order, so SelectedIndex indexes straight
        // back into reasons. Nothing is selected at first, which the OK handler rejects until the
        // user picks one.
        _reason.ItemsSource = reasons.Select(r => $"{r.Code} — {r.Name}").ToList();
        _reason.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when the selection is cleared, and this guard keeps that from
            // indexing reasons.
            if (_reason.SelectedIndex >= 0)
                _unpaid.IsChecked = !reasons[_reason.SelectedIndex].IsPaid;
        };
        panel.Children.Add(_reason);
        panel.Children.Add(new TextBlock { Text = L.T("Minutos autorizados (vacío = todo)"),
            Classes = { "caption" }, Margin = new Thickness(0, 6, 0, 0) });
        panel.Children.Add(_minutes);
        panel.Children.Add(_unpaid);
        panel.Children.Add(new TextBlock { Text = L.T("Notas"), Classes = { "caption" } });
        panel.Children.Add(_notes);
        panel.Children.Add(_error);
        var cancel = new IconButton { Icon = "cancel", Text = L.T("Cancelar"), Classes = { "soft" } }; cancel.IsCancel = true;
        // A null result is how the caller tells a cancel apart from an authorization.
        cancel.Click += (_, _) => Close(null);
        var ok = new IconButton { Icon = "authorize", Text = L.T("Autorizar"), Classes = { "accent" } }; ok.IconBadge = true;
        ok.IsDefault = true;
        ok.Click += (_, _) =>
        {
            // Null minutes means the whole duration, as the caption says. For example, " 45 "
            // trims and parses to 45, while "0", "-5" or "abc" show the error and leave the dialog
            // open.
            int? minutes = null;
            var t = _minutes.Text?.Trim();
            if (!string.IsNullOrEmpty(t))
            {
                if (!int.TryParse(t, out var v) || v <= 0)
                {
                    Show(L.T("Los minutos deben ser un número mayor que cero (vacío = todo).")); return;
                }
                minutes = v;
            }

            // Because each check returns early, only the first failing message is shown; a later
            // click replaces it.
            if (_reason.SelectedIndex < 0)
            {
                Show(L.T("Elija el motivo de la autorización.")); return;
            }

            var types = _checks.Where(c => c.Check.IsChecked == true).Select(c => c.Type).ToList();
            if (types.Count == 0)
            {
                Show(L.T("Marque las inconsistencias que quiere autorizar.")); return;
            }

            // Notes are passed as typed, so they may be null or empty; MaxLength caps them at 200
            // characters.
            Close(new AuthorizeDayChoice(types, reasons[_reason.SelectedIndex], minutes,
                _unpaid.IsChecked == true, _notes.Text));
        };
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8, Margin = new Thickness(0, 10, 0, 0),
            Children = { cancel, ok },
        });
        Content = panel;
    }

    /// <summary>
    /// A single error line is reused, so each new message overwrites the previous one and it stays
    /// visible until the dialog closes.
    /// </summary>
    private void Show(string message)
    {
        _error.Text = message;
        _error.IsVisible = true;
    }

    /// <summary>
    /// Items with zero or negative minutes get an empty duration; the others are formatted by
    /// InconsistencyReports.HH.
    /// </summary>
    private static string DurationText(Inconsistency i) =>
        i.Minutes > 0 ? InconsistencyReports.HH(i.Minutes) : "";
}
