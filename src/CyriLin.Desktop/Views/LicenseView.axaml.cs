/*
 * Avalonia control code-behind whose constructor only loads the markup that builds its content.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;

namespace CyriLin.Desktop.Views;

public partial class LicenseView : UserControl
{
    public LicenseView() => InitializeComponent();
}
