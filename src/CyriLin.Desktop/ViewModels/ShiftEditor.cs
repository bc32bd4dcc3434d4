using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using static CyriLin.Core.Localization.L;
using CyriLin.Core.Localization;

namespace CyriLin.Desktop.ViewModels;

/// <summary>What the dialog shows for one shift. The screen never works with the entity directly.</summary>
public partial class ShiftEditor : ObservableObject
{
    [ObservableProperty] private int _id;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary), nameof(NameError), nameof(HasNameError))]
    private string _name = "";
    [ObservableProperty] private string _code = "";

    // Hours are written as text and read from text: the same grid drives every language
    // and every system, and a time cannot be picked with the wrong system's clock face.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary), nameof(HasStartError), nameof(HasTimeError))]
    private string _start = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary), nameof(HasEndError), nameof(HasTimeError))]
    private string _end = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    private bool _crossesMidnight;

    [ObservableProperty] private decimal? _lateTolerance;
    [ObservableProperty] private decimal? _earlyTolerance;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary), nameof(BreakEnabled))]
    private BreakOption _break = BreakOption.All[0];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    private decimal? _breakMinutes;
    [ObservableProperty] private decimal? _overtimeAfter;

    [ObservableProperty] private bool _monday, _tuesday, _wednesday, _thursday, _friday, _saturday, _sunday;
    [ObservableProperty] private string _color = "";
    [ObservableProperty] private bool _isActive = true;

    public static IReadOnlyList<string> Palette { get; } = ["#3B82F6", "#14B8A6", "#22C55E", "#F59E0B",
                                                            "#F97316", "#EF4444", "#A855F7", "#6366F1", "#64748B"];

    private bool _nameTouched;       // no error is shown before anyone typed a name

    partial void OnNameChanged(string value) => _nameTouched = true;
    partial void OnStartChanged(string value) => AutoCross();
    partial void OnEndChanged(string value) => AutoCross();

    // A combo box may clear its selection; the previous choice is kept instead.
    partial void OnBreakChanged(BreakOption oldValue, BreakOption newValue)
    {
        // Assigning Break here runs this handler again with a non-null value, so it stops there.
        if (newValue is null)
            Break = oldValue ?? BreakOption.All[0];
    }

    /// <summary>Typing 19:30 in a start box that already holds 07:00 says the shift crosses
    /// midnight; the checkbox is corrected rather than leaving a 12-hour line on the timetable.</summary>
    private void AutoCross()
    {
        // Unreadable or equal times leave the checkbox as it is. Otherwise it is set both ways, so
        // an end after the start clears it again.
        if (ParseTime(Start) is { } s && ParseTime(End) is { } e && s != e)
            CrossesMidnight = e < s;
    }

    /// <summary>Understands what a person writes without thinking about it: 700, 0700,
    /// 7:00, 7.00 and 07:00 all mean the same, and a bare hour such as 7 means 7:00.</summary>
    public static TimeOnly? ParseTime(string? text)
    {
        var t = (text ?? "").Trim().Replace('.', ':');
        // The last two digits are minutes: 730 becomes 7:30 and 1930 becomes 19:30.
        if (t.Length is 3 or 4 && t.All(char.IsAsciiDigit))              // 700 / 0700
            t = t[..^2] + ":" + t[^2..];
        // A value such as 24 becomes 24:00. That does not parse, so it yields null.
        if (t.Length is 1 or 2 && t.All(char.IsAsciiDigit))              // 7 / 19 means the hour itself
            t += ":00";
        // Minutes need two digits, so 7:5 is rejected. The invariant culture keeps the result the
        // same on every system.
        return TimeOnly.TryParseExact(t, ["H:mm", "HH:mm"], CultureInfo.InvariantCulture,
                                      DateTimeStyles.None, out var time) ? time : null;
    }

    // A box marked in red says on its own that its value cannot be used.
    // The name is not flagged before anyone typed in it.
    public string? NameError => !_nameTouched || (Name ?? "").Trim() != "" ? null
        : T("Escriba el nombre del turno.");
    public bool HasNameError => NameError is not null;
    public bool HasStartError => ParseTime(Start) is null;
    public bool HasEndError => ParseTime(End) is null;
    public bool HasTimeError => HasStartError || HasEndError;
    public bool TimesAreValid => !HasTimeError;
    /// <summary>The break minutes count only for a shift that has a break.</summary>
    public bool BreakEnabled => Break is { Mode: not BreakMode.None };

    public ShiftTemplate ToEntity() => new()
    {
        Id = Id,
        Name = string.Join(' ', (Name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)),
        Code = string.IsNullOrWhiteSpace(Code) ? null : Code.Trim()[..Math.Min(20, Code.Trim().Length)],
        Start = ParseTime(Start) ?? TimeOnly.MinValue,
        End = ParseTime(End) ?? TimeOnly.MinValue,
        CrossesMidnight = CrossesMidnight,
        LateToleranceMinutes      = (int)(LateTolerance ?? 0),
        EarlyLeaveToleranceMinutes = (int)(EarlyTolerance ?? 0),
        BreakMode = Break?.Mode ?? BreakMode.Punched,
        BreakMinutes = (int)(BreakMinutes ?? 0),
        OvertimeAfterMinutes = (int)(OvertimeAfter ?? 0),
        Days = (Monday ? WorkDays.Monday : 0) | (Tuesday ? WorkDays.Tuesday : 0)
             | (Wednesday ? WorkDays.Wednesday : 0) | (Thursday ? WorkDays.Thursday : 0)
             | (Friday ? WorkDays.Friday : 0) | (Saturday ? WorkDays.Saturday : 0)
             | (Sunday ? WorkDays.Sunday : 0),
        Color = string.IsNullOrWhiteSpace(Color) ? Palette[0] : Color,
        IsActive = IsActive,
    };

    public static ShiftEditor From(ShiftTemplate s) => new()
    {
        Id = s.Id, Name = s.Name, Code = s.Code ?? "",
        Start = s.Start.ToString("HH:mm"), End = s.End.ToString("HH:mm"),
        CrossesMidnight = s.CrossesMidnight,
        LateTolerance = s.LateToleranceMinutes, EarlyTolerance = s.EarlyLeaveToleranceMinutes,
        Break = BreakOption.All.FirstOrDefault(b => b.Mode == s.BreakMode) ?? BreakOption.All[0],
        BreakMinutes = s.BreakMinutes, OvertimeAfter = s.OvertimeAfterMinutes,
        Monday = s.Days.Includes(DayOfWeek.Monday), Tuesday = s.Days.Includes(DayOfWeek.Tuesday),
        Wednesday = s.Days.Includes(DayOfWeek.Wednesday), Thursday = s.Days.Includes(DayOfWeek.Thursday),
        Friday = s.Days.Includes(DayOfWeek.Friday), Saturday = s.Days.Includes(DayOfWeek.Saturday),
        Sunday = s.Days.Includes(DayOfWeek.Sunday),
        Color = s.Color, IsActive = s.IsActive,
    };

    /// <summary>What the line on the timetable will look like, said in words as it is typed.</summary>
    public string Summary
    {
        get
        {
            if (!TimesAreValid)
                return T("Escriba las horas como 07:00 o 19:30 (24 horas).");
            // The summary goes through the same conversion that is stored, so it shows what will
            // be saved.
            var s = ToEntity();
            // Equal start and end times show no summary.
            return s.Start == s.End ? ""
                : F("Duración {0}; trabajo esperado {1} por día.",
                    ShiftTexts.Duration(s.Span), ShiftTexts.Duration(s.ExpectedWork));
        }
    }
}
