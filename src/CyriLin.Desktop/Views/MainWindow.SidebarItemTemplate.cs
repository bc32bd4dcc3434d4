/*
 * Builds the visual tree for one sidebar entry: a root panel holding a header section and an item
 * card, each shown or hidden by its own bound flag (IsHeader, IsItem). Nearly all bindings are by
 * property name against the entry's data context. The header button instead reaches the enclosing
 * Window's data context for ToggleGroupCommand and passes the entry's Group as the parameter. Each
 * call returns a new tree, and serviceProvider is never read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace CyriLin.Desktop.Views
{
    public partial class MainWindow : Window
    {
        private partial class XamlClosure_8
        {
            public static object Build_4(System.IServiceProvider serviceProvider)
            {
                // Both sections share this one panel, so they overlap in the same space, and their
                // visibility bindings decide what shows.
                var root = new Panel();

                var headerPanel = new Panel();
                root.Children.Add(headerPanel);
                // Reflection bindings look up properties by name at runtime, so renaming a view
                // model property without updating these strings does not fail at build time.
                headerPanel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsHeader"));

                var headerButton = new Button();
                headerPanel.Children.Add(headerButton);
                headerButton.Classes.Add("navHeader");
                headerButton.BindClass("active", new ReflectionBinding("IsActive"), null);
                headerButton.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowLabels"));
                // The entry's own data context holds no ToggleGroupCommand, so the path starts at
                // the nearest Window ancestor and reads its DataContext.
                headerButton.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.ToggleGroupCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
                });
                // Group tells the window's single shared command which group this header belongs
                // to.
                headerButton.Bind(Button.CommandParameterProperty, new ReflectionBinding("Group"));
                headerButton.Bind(ToolTip.TipProperty, new ReflectionBinding("HeaderToolTip"));

                // "*,Auto" lets the header text take the remaining width while the chevron stays
                // at the right edge at its natural size.
                var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                headerButton.Content = headerGrid;

                var headerText = new TextBlock();
                headerGrid.Children.Add(headerText);
                headerText.Classes.Add("navHeaderText");
                headerText.Bind(TextBlock.TextProperty, new ReflectionBinding("Header"));
                headerText.VerticalAlignment = VerticalAlignment.Center;

                var chevron = new PathIcon();
                headerGrid.Children.Add(chevron);
                Grid.SetColumn(chevron, 1);
                chevron.Classes.Add("chev");
                // The "expanded" class follows IsExpanded, so styles for "chev" can change the
                // arrow's look with the group's state.
                chevron.BindClass("expanded", new ReflectionBinding("IsExpanded"), null);
                // An open angle from (9,6) through (15,12) to (9,18), pointing right, drawn at 9
                // by 9.
                chevron.Data = Geometry.Parse("M9,6 L15,12 L9,18");
                chevron.Width = 9;
                chevron.Height = 9;

                var separator = new Border();
                headerPanel.Children.Add(separator);
                separator.Height = 1;
                // The resource observable keeps the brush in step if the "SidebarSubtitle"
                // resource changes later, for example on a theme switch.
                separator.Bind(Border.BackgroundProperty, separator.GetResourceObservable("SidebarSubtitle"));
                separator.Opacity = 0.4;
                separator.Margin = new Thickness(8, 3, 8, 3);
                // The separator is bound to IsCompact, while the header button is bound separately
                // to ShowLabels.
                separator.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsCompact"));

                var collapsePanel = new CollapsePanel();
                root.Children.Add(collapsePanel);
                collapsePanel.Bind(CollapsePanel.ProgressProperty, new ReflectionBinding("ExpandProgress"));
                collapsePanel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsItem"));

                var card = new Border();
                collapsePanel.Child = card;
                card.Classes.Add("navCard");
                card.BindClass("narrow", new ReflectionBinding("IsCompact"), null);

                var tip = new StackPanel();
                // The tip is attached to the whole card, so hovering the icon alone still shows
                // it.
                ToolTip.SetTip(card, tip);

                var tipTitle = new TextBlock();
                tip.Children.Add(tipTitle);
                tipTitle.Bind(TextBlock.TextProperty, new ReflectionBinding("ToolTipTitle"));
                tipTitle.FontWeight = FontWeight.SemiBold;

                var tipDescription = new TextBlock();
                tip.Children.Add(tipDescription);
                tipDescription.Bind(TextBlock.TextProperty, new ReflectionBinding("ToolTipDescription"));

                // Column 0 holds the icon, column 1 stretches for the title, and column 2 holds
                // the right-hand chevron.
                var cardGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
                card.Child = cardGrid;

                var icon = new Image();
                cardGrid.Children.Add(icon);
                icon.Bind(Image.SourceProperty, new ReflectionBinding("Icon"));
                icon.Width = 25;
                icon.Height = 25;

                var title = new TextBlock();
                cardGrid.Children.Add(title);
                Grid.SetColumn(title, 1);
                title.Classes.Add("navTitle");
                title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
                title.Margin = new Thickness(10, 0, 6, 0);
                // When ShowLabels is false, both the title and the chevron are hidden, leaving
                // only the 25 by 25 icon.
                title.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowLabels"));

                var navChevron = new PathIcon();
                cardGrid.Children.Add(navChevron);
                Grid.SetColumn(navChevron, 2);
                navChevron.Classes.Add("navChevron");
                navChevron.Data = Geometry.Parse("M9,6 L15,12 L9,18");
                navChevron.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowLabels"));

                return root;
            }
        }
    }
}
