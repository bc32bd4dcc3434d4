/*
 * Creates the schedules view by loading its markup-defined controls when the control is
 * constructed, before anything uses them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CyriLin.Desktop.ViewModels;

namespace CyriLin.Desktop.Views;

public partial class SchedulesView : UserControl
{
    public SchedulesView() { InitializeComponent(); }
}
