/*
 * Button handlers scroll the tab host horizontally in 240-unit steps, rebuilding the offset vector
 * each time so Y stays 0.
 */
using System;
using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CyriLin.Desktop.ViewModels;

namespace CyriLin.Desktop.Views;

public partial class EmployeeManagerView : UserControl
{
    private MainWindowViewModel? _vm;
    /// <summary>
    /// Holds a collection-changed handler as a field, so the same delegate instance can be
    /// referenced again later.
    /// </summary>
    private System.Collections.Specialized.NotifyCollectionChangedEventHandler? _empColChanged;
    private bool _pendingLayoutRefresh;

    public EmployeeManagerView()
    {
        InitializeComponent();
    }

    private void OnTabsScrollRightClick(object? sender, RoutedEventArgs e)
    {
        // Right scrolling adds 240 to X with no upper clamp in this code.
        if (TabsHostScrollViewer is not null)
            TabsHostScrollViewer.Offset = new Avalonia.Vector(TabsHostScrollViewer.Offset.X + 240, 0);
    }

    private void OnTabsScrollLeftClick(object? sender, RoutedEventArgs e)
    {
        // Left scrolling subtracts 240 but never goes below 0, e.g. X = 300 becomes 60, then 0.
        if (TabsHostScrollViewer is not null)
            TabsHostScrollViewer.Offset = new Avalonia.Vector(Math.Max(0, TabsHostScrollViewer.Offset.X - 240), 0);
    }
}
