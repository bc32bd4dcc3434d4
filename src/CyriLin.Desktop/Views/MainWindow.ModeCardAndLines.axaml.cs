/*
 * Builds, in code, the item controls the main window's lists use, each binding its properties to
 * whatever item becomes its DataContext rather than to fixed data. The mode card reads Icon,
 * Title, Description and IsSelected from its item and sends that item as the parameter of a
 * command found on an enclosing list. The status line and option checkbox likewise bind to item
 * properties. The caption line shows the item itself, and the last method supplies a three-column
 * panel for arranging such items.
 */
using Avalonia.Controls;
using System;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Media;
using Microsoft.Data.SqlClient;
using System.Text.Json;
using System.ServiceProcess;
using LicenceClient = Dravonix.Licencias.Cliente;
using CyriLin.Data;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Avalonia.Layout;
using System.ComponentModel;
using Velopack;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using CyriLin.Desktop.ViewModels;

namespace CyriLin.Desktop.Views;

public partial class MainWindow : Window
{
    // Card shown for each database mode in the mode gallery.
    private static Control CreateDatabaseModeCard()
    {
        var card = new Button
        {
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 10, 8)
        };
        card.Classes.Add("galleryCard");
        // Adds or removes the "selected" style class as the item's IsSelected changes, so the
        // gallery can highlight the chosen card.
        card.BindClass("selected", new Binding("IsSelected"), null);
        // The card's own DataContext is the mode item, so the command is looked up on the
        // DataContext of the nearest ItemsControl ancestor instead.
        card.Bind(Button.CommandProperty, new Binding("DataContext.SelectModeCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A path-less binding passes the whole mode item, telling the command which mode was
        // clicked.
        card.Bind(Button.CommandParameterProperty, new Binding());

        // The icon sits in the auto-sized first column, and the title and description stack in two
        // rows of the remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        card.Content = grid;

        var icon = new Image
        {
            Width = 34,
            Height = 34,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 10, 0)
        };
        icon.Bind(Image.SourceProperty, new Binding("Icon"));
        // Spanning both rows keeps the icon beside the title and description together.
        Grid.SetRowSpan(icon, 2);
        grid.Children.Add(icon);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 15
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        grid.Children.Add(title);

        var description = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };
        Grid.SetColumn(description, 1);
        Grid.SetRow(description, 1);
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Classes.Add("caption");
        grid.Children.Add(description);

        return card;
    }

    // Status line: a marker followed by a message coloured when it is an error.
    private static Control CreateStatusLine()
    {
        // A fixed 16-unit column keeps messages aligned whatever marker is shown.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("16,*"),
            Margin = new Thickness(0, 0, 0, 3)
        };

        var marker = new TextBlock
        {
            FontWeight = FontWeight.Bold
        };
        marker.Bind(TextBlock.TextProperty, new Binding("Icon"));
        grid.Children.Add(marker);

        var message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        };
        Grid.SetColumn(message, 1);
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        // Converters.ErrorBrush turns the item's IsError flag into the text brush.
        message.Bind(TextBlock.ForegroundProperty, new Binding("IsError")
        {
            Converter = Converters.ErrorBrush
        });
        grid.Children.Add(message);

        return grid;
    }

    private static Control CreateCaptionLine()
    {
        var text = new TextBlock
        {
            FontSize = 12
        };
        // Binds to the item as a whole, so each item is itself the caption text.
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    }

    private static Control CreateOptionCheckBox()
    {
        var checkBox = new CheckBox();
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Name"));
        // CheckBox IsChecked binds two-way by default, so ticking the box writes back to the
        // item's IsSelected.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        return checkBox;
    }

    private static Panel CreateThreeColumnPanel()
    {
        var panel = new UniformGrid();
        // Template priority ranks below a local value, so a Columns value set directly on the
        // panel later replaces this 3.
        panel.SetValue(UniformGrid.ColumnsProperty, 3, BindingPriority.Template);
        return panel;
    }
}
