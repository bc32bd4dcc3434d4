/*
 * Builds two item layouts for the main window in code: a dismissible notice card and a checklist
 * row. Neither sets a DataContext. Their bindings read AccentBrush, Icon and Message, or Mark,
 * MarkBrush and Text, from whatever item becomes their DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using CyriLin.Core.Localization;

namespace CyriLin.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tarjeta de aviso: franja de acento, icono, mensaje y botón para descartarla.
    /// </summary>
    private static Control Card()
    {
        var card = new Border
        {
            Margin          = new Thickness(0, 8, 0, 0),
            CornerRadius    = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BoxShadow       = BoxShadows.Parse("0 8 20 -6 #59000000"),
            Padding         = new Thickness(0)
        };
        // A resource observable, rather than a fixed brush, lets the background resolve from the
        // card's place in the tree and follow later changes to that resource.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("CardBackground"));
        card.Bind(Border.BorderBrushProperty, new Binding("AccentBrush"));

        // Only the left corners are rounded, to the card's radius of 10, so the stripe fills the
        // card's rounded left edge.
        var stripe = new Border
        {
            CornerRadius = new CornerRadius(10, 0, 0, 10)
        };
        stripe.Bind(Border.BackgroundProperty, new Binding("AccentBrush"));

        var icon = new Image
        {
            Width = 24, Height = 24,
            Margin = new Thickness(12, 10, 10, 10),
            VerticalAlignment = VerticalAlignment.Top
        };
        icon.Bind(Image.SourceProperty, new Binding("Icon"));
        Grid.SetColumn(icon, 1);

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 10)
        };
        text.Bind(TextBlock.TextProperty, new Binding("Message"));
        Grid.SetColumn(text, 2);

        var close = new IconButton
        {
            Icon = "close",
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(4),
            Padding = new Thickness(4),
            MinHeight = 0
        };
        close.Classes.Add("subtle");
        // The card's DataContext is the notice itself, so the command is looked up on the
        // DataContext of the nearest Window instead.
        close.Bind(Button.CommandProperty, new Binding("DataContext.Notices.DismissCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        // An empty binding yields the DataContext, which hands the notice item to DismissCommand
        // as its parameter.
        close.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(close, L.T("Cerrar"));
        Grid.SetColumn(close, 3);

        // The columns are a 5 px stripe, the icon at its natural size, the message taking all
        // remaining width and wrapping, and the close button.
        card.Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("5,Auto,*,Auto"),
            Children = { stripe, icon, text, close }
        };
        return card;
    }

    /// <summary>
    /// Fila de lista: marca a la izquierda y texto que se ajusta.
    /// </summary>
    private static Control ChecklistRow()
    {
        // The fixed width of 18 makes every row's text start at the same offset, whatever mark is
        // shown.
        var mark = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            Width = 18
        };
        DockPanel.SetDock(mark, Dock.Left);
        mark.Bind(TextBlock.TextProperty, new Binding("Mark"));
        mark.Bind(TextBlock.ForegroundProperty, new Binding("MarkBrush"));

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5
        };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));

        // The text is the last child and is not docked, so it fills the width left beside the mark
        // and wraps there.
        return new DockPanel
        {
            Margin = new Thickness(0, 1, 0, 1),
            Children = { mark, text }
        };
    }
}
