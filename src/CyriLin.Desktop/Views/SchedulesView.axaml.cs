/*
 * Backs a schedules user control whose constructor only loads its markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace CyriLin.Desktop.Views;

public partial class SchedulesView : UserControl
{
    public SchedulesView()
    {
        // Named child controls are not available before this call.
        InitializeComponent();
    }
}
