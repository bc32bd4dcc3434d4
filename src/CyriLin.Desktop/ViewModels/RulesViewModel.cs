/*
 * Loads the attendance calculation rules through AttendanceEngine into editable properties and
 * stores them again after checking and bounding them. Show is the one path from an AttendanceRules
 * object into the properties, and load, save and restore all use it. On save, the two times are
 * parsed and each number is bounded. The rules are then written, redisplayed and audited, and
 * Changed is raised. Restoring defaults only refills the fields after confirmation, so nothing is
 * stored until Save runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Attendance;
using CyriLin.Data.Security;

namespace CyriLin.Desktop.ViewModels;

// Reglas de cálculo de jornada editables por el operador.
public partial class RulesViewModel : ObservableObject
{
    private readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly StatusViewModel _status;
    /// <summary>
    /// Called with a title, a message and a button caption, as in RestoreDefaultsAsync. It returns
    /// whether the operator accepted.
    /// </summary>
    private readonly Func<string, string, string, Task<bool>> _confirm;

    // Campos de texto (como en políticas y turnos): lo que el operador escriba queda intacto y los
    // valores fuera de rango los ajusta el guardado en vez de borrarlos en cuanto sale del cuadro.
    [ObservableProperty] private string _dayStart = "06:00";
    [ObservableProperty] private string _nightStart = "19:00";
    /// <summary>
    /// These starting values match the fallbacks SaveAsync uses when a numeric field is left empty.
    /// </summary>
    [ObservableProperty] private decimal? _dailyHours = 8;
    [ObservableProperty] private decimal? _weeklyHours = 44;
    [ObservableProperty] private decimal? _overtimeSurcharge = 100;
    [ObservableProperty] private decimal? _nightSurcharge = 25;
    [ObservableProperty] private decimal? _defaultTolerance = 10;
    [ObservableProperty] private decimal? _duplicateMinutes = 2;
    [ObservableProperty] private decimal? _earlyWindow = 240;
    [ObservableProperty] private decimal? _lateWindow = 480;

    // Tiempo extra e inicio anticipado del día.
    [ObservableProperty] private bool _overtimeBeforeShift;
    [ObservableProperty] private decimal? _entryBlock = 30;
    [ObservableProperty] private decimal? _exitBlock = 1;
    // Marcaciones repetidas del mismo sentido seguidas.
    [ObservableProperty] private decimal? _repeatedPunch = 15;
    [ObservableProperty] private decimal? _exitTolerance = 15;
    [ObservableProperty] private bool _overtimeRequiresAuthorization;

    public RulesViewModel(IDbContextFactory<CyriLinDbContext> db, StatusViewModel status,
                          Func<string, string, string, Task<bool>> confirm)
    {
        _db = db;
        _status = status;
        _confirm = confirm;
    }

    // La tolerancia por defecto guardada, disponible para otras pantallas.
    public int SavedDefaultTolerance { get; private set; } = 10;

    public async Task LoadAsync()
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var rules = await AttendanceEngine.LoadRulesAsync(ctx);
        Show(rules);
        // Updated only here and after a successful save, so other screens never see an unsaved
        // edit of DefaultTolerance.
        SavedDefaultTolerance = rules.DefaultToleranceMinutes;
    }

    private void Show(AttendanceRules r)
    {
        DayStart = r.DayStart.ToString("HH:mm");
        NightStart = r.NightStart.ToString("HH:mm");
        DailyHours = r.DailyHours;
        WeeklyHours = r.WeeklyHours;
        OvertimeSurcharge = r.OvertimeSurchargePercent;
        NightSurcharge = r.NightSurchargePercent;
        DefaultTolerance = r.DefaultToleranceMinutes;
        DuplicateMinutes = r.DuplicatePunchMinutes;
        EarlyWindow = r.EarlyWindowMinutes;
        LateWindow = r.LateWindowMinutes;
        OvertimeBeforeShift = r.OvertimeBeforeShift;
        EntryBlock = r.OvertimeEntryBlockMinutes;
        ExitBlock = r.OvertimeExitBlockMinutes;
        RepeatedPunch = r.RepeatedPunchMinutes;
        ExitTolerance = r.OvertimeExitToleranceMinutes;
        OvertimeRequiresAuthorization = r.OvertimeRequiresAuthorization;
    }

    [RelayCommand]
    private Task SaveAsync() => _status.RunAsync(async () =>
    {
        // ParseTime yields null for text it cannot read. A null time or equal day and night starts
        // stops the save before anything is written.
        var day = ShiftEditor.ParseTime(DayStart);
        var night = ShiftEditor.ParseTime(NightStart);
        if (day is null || night is null || day == night)
        {
            _status.Error(L.T("Escriba las horas como 07:00 o 19:30 (24 horas)."));
            return;
        }

        // Each empty field takes its fallback, is clamped to its range and is truncated by the int
        // cast. For example, DailyHours 30 becomes 24, an empty DailyHours becomes 8, EarlyWindow
        // 10 becomes 30, and 7.9 becomes 7.
        var rules = new AttendanceRules
        {
            DayStart = day.Value,
            NightStart = night.Value,
            // Acotados al límite de edición.
            DailyHours = (int)Math.Clamp(DailyHours ?? 8, 1, 24),
            WeeklyHours = (int)Math.Clamp(WeeklyHours ?? 44, 1, 168),
            OvertimeSurchargePercent = (int)Math.Clamp(OvertimeSurcharge ?? 100, 0, 500),
            NightSurchargePercent = (int)Math.Clamp(NightSurcharge ?? 25, 0, 500),
            DefaultToleranceMinutes = (int)Math.Clamp(DefaultTolerance ?? 10, 0, 240),
            DuplicatePunchMinutes = (int)Math.Clamp(DuplicateMinutes ?? 2, 0, 60),
            EarlyWindowMinutes = (int)Math.Clamp(EarlyWindow ?? 240, 30, 720),
            LateWindowMinutes = (int)Math.Clamp(LateWindow ?? 480, 30, 960),
            OvertimeBeforeShift = OvertimeBeforeShift,
            OvertimeEntryBlockMinutes = (int)Math.Clamp(EntryBlock ?? 30, 1, 240),
            OvertimeExitBlockMinutes = (int)Math.Clamp(ExitBlock ?? 1, 1, 240),
            RepeatedPunchMinutes = (int)Math.Clamp(RepeatedPunch ?? 15, 0, 120),
            OvertimeExitToleranceMinutes = (int)Math.Clamp(ExitTolerance ?? 15, 0, 240),
            OvertimeRequiresAuthorization = OvertimeRequiresAuthorization,
        };
        await using var ctx = await _db.CreateDbContextAsync();
        await AttendanceEngine.SaveRulesAsync(ctx, rules);
        // Redisplays the bounded values so the screen shows what was actually stored, such as 24
        // instead of the 30 the operator typed.
        Show(rules);
        SavedDefaultTolerance = rules.DefaultToleranceMinutes;
        _status.Info(L.T("Reglas de cálculo guardadas."));
        // The audit entry reuses the status message that Info has just set as its description.
        await Audit.WriteAsync(_db, "RulesSave", _status.Message);
        // Raised only after the rules are saved and audited, so listeners that reread them get the
        // new values.
        if (Changed is not null) await Changed();
    });

    // El evento permite que otras partes relean al guardar las reglas.
    public event Func<Task>? Changed;

    [RelayCommand]
    private async Task RestoreDefaultsAsync()
    {
        // If the operator declines, the fields stay as they are.
        if (!await _confirm(L.T("Valores sugeridos"),
            L.T("¿Volver a los valores sugeridos (diurna 06:00-19:00, nocturna 19:00-06:00, 8 h diarias, 44 h semanales, extra 100 %, nocturno 25 %)? Pulse Guardar para aplicarlos."),
            L.T("Restablecer")))
        {
            return;
        }

        // Refills the fields from a new AttendanceRules object's own values without touching the
        // database or SavedDefaultTolerance. Save must run to apply them.
        Show(new AttendanceRules());
    }
}
