/*
 * Builds the schedules screen in code. A section title sits on top, an editor with a name box, an
 * active checkbox and New/Save/Delete buttons sits at the bottom, and a read-only data grid fills
 * the rest. Every control is wired through ReflectionBinding paths resolved by name against the
 * inherited DataContext, so the view model supplies the rows, the selection, the edited values and
 * the commands. Localized texts go through SetLocalized, which either binds or sets a fixed value,
 * depending on what the key yields.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Immutable;
using CyriLin.Desktop.Localization;
using CyriLin.Desktop.ViewModels;

namespace CyriLin.Desktop.Views;

public partial class SchedulesView : UserControl
{
    public SchedulesView()
    {
        AvaloniaXamlLoader.Load(this);

        // Registers the same three header keys, in the same order, as the columns that AddColumn
        // builds, then attaches to this control once the markup is loaded.
        new DataGridLocalizer()
            .Column("Nombre")
            .Column("Empleados")
            .Column("Activo")
            .Attach(this);
    }

    /// <summary>
    /// Returns a panel with no parent. The caller passes the service provider used for localized
    /// texts and must give the panel a DataContext exposing SectionTitle, EditName, EditActive,
    /// NewCommand, SaveCommand, DeleteCommand, Schedules and SelectedSchedule.
    /// </summary>
    internal static Control BuildSchedulesPanel(IServiceProvider services)
    {
        var root = new DockPanel();

        var title = new TextBlock();
        root.Children.Add(title);
        DockPanel.SetDock(title, Dock.Top);
        title.Classes.Add("section");
        title.Bind(TextBlock.TextProperty, new ReflectionBinding("SectionTitle"));

        var editor = new StackPanel();
        // The editor is added before the grid so that the grid, added last, is the child a
        // DockPanel stretches over the space left between title and editor, since LastChildFill
        // defaults to true.
        root.Children.Add(editor);
        DockPanel.SetDock(editor, Dock.Bottom);
        editor.Spacing = 6;
        editor.Margin = new Thickness(0, 8, 0, 0);

        var form = new Grid();
        editor.Children.Add(form);
        // The name box stretches in the star column, and a fixed 12-pixel gap separates it from
        // the checkbox, which takes only its natural width.
        form.ColumnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            new ColumnDefinition(new GridLength(12, GridUnitType.Pixel)),
            new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
        };

        var nameBox = new TextBox();
        form.Children.Add(nameBox);
        nameBox.Bind(TextBox.TextProperty, new ReflectionBinding("EditName"));
        SetLocalized(nameBox, TextBox.PlaceholderTextProperty, "Nombre", services);
        // Caps typed input at 100 characters.
        nameBox.MaxLength = 100;

        var activeBox = new CheckBox();
        form.Children.Add(activeBox);
        // The name box stays in the default column 0, and column 1 is left empty as the gap.
        Grid.SetColumn(activeBox, 2);
        SetLocalized(activeBox, ContentControl.ContentProperty, "Activo", services);
        activeBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("EditActive"));

        var buttons = new WrapPanel();
        editor.Children.Add(buttons);

        var newButton = new IconButton();
        buttons.Children.Add(newButton);
        newButton.Icon = "plus";
        newButton.IconBrush = new ImmutableSolidColorBrush(0xFF6366F1);
        SetLocalized(newButton, IconButton.TextProperty, "Nuevo", services);
        newButton.Bind(Button.CommandProperty, new ReflectionBinding("NewCommand"));

        var saveButton = new IconButton();
        buttons.Children.Add(saveButton);
        saveButton.Icon = "save";
        saveButton.IconBrush = new ImmutableSolidColorBrush(0xFF2563EB);
        saveButton.IconBadge = true;
        SetLocalized(saveButton, IconButton.TextProperty, "Guardar", services);
        saveButton.Bind(Button.CommandProperty, new ReflectionBinding("SaveCommand"));
        saveButton.Classes.Add("accent");

        var deleteButton = new IconButton();
        buttons.Children.Add(deleteButton);
        deleteButton.Icon = "trash";
        deleteButton.IconBrush = new ImmutableSolidColorBrush(0xFFEF4444);
        SetLocalized(deleteButton, IconButton.TextProperty, "Eliminar", services);
        deleteButton.Bind(Button.CommandProperty, new ReflectionBinding("DeleteCommand"));

        var grid = new DataGrid();
        root.Children.Add(grid);
        grid.Bind(DataGrid.ItemsSourceProperty, new ReflectionBinding("Schedules"));
        grid.Bind(DataGrid.SelectedItemProperty, new ReflectionBinding("SelectedSchedule"));
        // Rows cannot be edited in place; changes go through the form above.
        grid.IsReadOnly = true;
        grid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        grid.CanUserResizeColumns = true;
        grid.CanUserSortColumns = true;

        // Name takes whatever width is left. In a 500-pixel grid, Employees takes 115 and Active
        // takes 85, which leaves 300 for Name.
        AddColumn(grid, "Nombre", "Name", new DataGridLength(1, DataGridLengthUnitType.Star), services);
        AddColumn(grid, "Empleados", "Employees", new DataGridLength(115), services);
        AddColumn(grid, "Activo", "Active", new DataGridLength(85), services);

        return root;
    }

    /// <summary>
    /// headerKey is localized into the header, and path names the row property that each cell shows
    /// as text.
    /// </summary>
    private static void AddColumn(DataGrid grid, string headerKey, string path, DataGridLength width, IServiceProvider services)
    {
        var column = new DataGridTextColumn();
        SetLocalized(column, DataGridColumn.HeaderProperty, headerKey, services);
        column.Binding = new ReflectionBinding(path);
        column.Width = width;
        grid.Columns.Add(column);
    }

    /// <summary>
    /// If the value produced for the key is a BindingBase, it is bound, so the property stays tied
    /// to that source. Any other value is set once as a fixed value.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
    {
        object value = new T(key).ProvideValue(services);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
