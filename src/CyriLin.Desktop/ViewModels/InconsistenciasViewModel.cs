/*
 * Wraps attendance inconsistencies and authorization reasons for display in the desktop UI. Each
 * row turns one inconsistency into ready-made grid strings (dates, times, hour totals, reason) and
 * adds a selection flag for approval.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyriLin.Core.Entities;
using CyriLin.Data.Attendance;
using CyriLin.Data.Reports;
using CyriLin.Desktop.Views;
using CyriLin.Desktop.Services;
using Dravonix.Licencias.Cliente;
using static CyriLin.Core.Localization.L;

namespace CyriLin.Desktop.ViewModels
{
    /// <summary>Fila de la grilla: una incidencia + selección para aprobar.</summary>
    public partial class InconsistencyRow : ObservableObject
    {
        /// <summary>
        /// Employee text is built once here from the entity's ID and the given name, so "17" and
        /// "X" give "17 - X".
        /// </summary>
        public InconsistencyRow(Inconsistency i, string name)
        {
            Item = i;
            Employee = i.EmployeeId + " - " + name;
        }
        public Inconsistency Item { get; }
        public string EmployeeId => Item.EmployeeId;
        public string Employee { get; }
        /// <summary>
        /// Invariant culture keeps the dd/MM/yyyy order regardless of machine locale; the day
        /// abbreviation comes first.
        /// </summary>
        public string DateText => InconsistencyReports.DayAbbrev(Item.Date) + " " + Item.Date.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        public string Code => Item.Code;
        public string TypeName => Item.Name;
        public string MovementText => InconsistencyReports.Movement(Item);
        /// <summary>
        /// An inconsistency without a time shows an empty cell rather than failing.
        /// </summary>
        public string AtText => Item.At?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        public string Total => InconsistencyReports.H(Item.Minutes);
        public string Pending => InconsistencyReports.H(Item.UnauthorizedMinutes);
        public string AuthorizedText => InconsistencyReports.H(Item.AuthorizedMinutes);
        /// <summary>
        /// The reason appears only when ReasonName is non-null; a code without a name shows
        /// nothing.
        /// </summary>
        public string Reason => Item.ReasonName == null ? "" : Item.ReasonCode + " - " + Item.ReasonName;
        public string UnpaidText => Item.Unpaid ? T("Sin goce") : "";

        /// <summary>
        /// The toolkit generates IsSelected with change notification, so a checkbox bound to it
        /// stays in sync.
        /// </summary>
        [ObservableProperty] private bool _isSelected;
    }

    public sealed record ReasonOption(AuthorizationReason Reason)
    {
        /// <summary>
        /// Supplies the "code - name" text wherever the option is shown as a string.
        /// </summary>
        public override string ToString() => Reason.Code + " - " + Reason.Name;
    }
}
