/*
 * Pages the employee manager's tab strip sideways: each scroll button moves its ScrollViewer by a
 * fixed 240 units and resets the vertical offset to 0.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CyriLin.Desktop.ViewModels;

namespace CyriLin.Desktop.Views;

public partial class EmployeeManagerView : UserControl
{
    private MainWindowViewModel? _vm;
    private bool _pendingLayoutRefresh;

    public EmployeeManagerView()
    {
        InitializeComponent();
    }

    private void OnTabsScrollRightClick(object? sender, RoutedEventArgs e)
    {
        if (TabsHostScrollViewer is not null)
            TabsHostScrollViewer.Offset = new Avalonia.Vector(TabsHostScrollViewer.Offset.X + 240, 0);
    }

    private void OnTabsScrollLeftClick(object? sender, RoutedEventArgs e)
    {
        // Max stops the offset at the left edge: from X = 100, a left click gives max(0, -140) =
        // 0, not -140.
        if (TabsHostScrollViewer is not null)
            TabsHostScrollViewer.Offset = new Avalonia.Vector(Math.Max(0, TabsHostScrollViewer.Offset.X - 240), 0);
    }
}
