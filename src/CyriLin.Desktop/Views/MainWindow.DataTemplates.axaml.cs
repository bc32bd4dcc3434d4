/*
 * Builds the main window's item templates in code, so each template call creates a new control
 * tree. Its bindings resolve by property name against whatever item becomes that control's data
 * context. Tag chips take their colours from the severity converters. Translated text uses a
 * multi-binding that also refreshes when the localization culture changes. The avatar derives its
 * colour and letter from the item's name.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using CyriLin.Core.Localization;
using CyriLin.Desktop.Localization;
using CyriLin.Desktop.ViewModels;

namespace CyriLin.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The view model comes from the caller. It becomes the DataContext only after
    /// InitializeComponent has loaded the window's markup.
    /// </summary>
    public MainWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>Status chip bound to the item's <c>StatusText</c>.</summary>
    internal static IDataTemplate StatusTagTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => CreateTag("StatusText"));

    /// <summary>Text translated through the live localization instance.</summary>
    internal static IDataTemplate TranslatedTextTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => CreateTranslatedText());

    /// <summary>Round avatar with the initial of the item's <c>Name</c>.</summary>
    internal static IDataTemplate AvatarTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => CreateAvatar());

    /// <summary>Check line tinted by the "ok" / "bad" classes.</summary>
    internal static IDataTemplate CheckTextTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => CreateCheckText());

    /// <summary>Status chip bound to the item's <c>Active</c>.</summary>
    internal static IDataTemplate ActiveTagTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => CreateTag("Active"));

    /// <summary>Status chip bound to the item's <c>Result</c>.</summary>
    internal static IDataTemplate ResultTagTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => CreateTag("Result"));

    /// <summary>Items panel laying the items out in three columns.</summary>
    public static ITemplate<Panel?> ThreeColumnPanelTemplate { get; } =
        new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 3 });

    /// <summary>
    /// The same property path feeds three bindings: background, text and foreground. A value of
    /// "warn" shows the word warn on the amber pair, and any unmatched value, null included, gets
    /// the neutral blue pair.
    /// </summary>
    private static Control CreateTag(string path)
    {
        var tag = new Border();
        tag.Classes.Add("tag");
        tag.Bind(Border.BackgroundProperty, new ReflectionBinding(path) { Converter = Converters.TagBackground });

        var text = new TextBlock();
        tag.Child = text;
        text.Bind(TextBlock.TextProperty, new ReflectionBinding(path));
        text.Bind(TextBlock.ForegroundProperty, new ReflectionBinding(path) { Converter = Converters.TagForeground });
        return tag;
    }

    /// <summary>
    /// The converter ignores the CurrentCulture value. That binding is there so the text
    /// re-resolves when Loc.Instance switches culture. A Key that is not a string gives null text.
    /// </summary>
    private static Control CreateTranslatedText()
    {
        var text = new TextBlock();
        var binding = new MultiBinding
        {
            Converter = TranslateValueConverter.Instance,
            Bindings =
            {
                new ReflectionBinding("Key"),
                new ReflectionBinding("CurrentCulture") { Source = Loc.Instance },
            },
        };
        text.Bind(TextBlock.TextProperty, binding);
        return text;
    }

    /// <summary>
    /// Both bindings read Name. A null or whitespace name gives the fixed default brush and the "$"
    /// placeholder instead of a hashed colour and initial.
    /// </summary>
    private static Control CreateAvatar()
    {
        var avatar = new Border();
        avatar.Classes.Add("avatar");
        avatar.Bind(Border.BackgroundProperty, new ReflectionBinding("Name") { Converter = Converters.AvatarBrush });

        var text = new TextBlock();
        avatar.Child = text;
        text.Bind(TextBlock.TextProperty, new ReflectionBinding("Name") { Converter = Converters.InitialsOf });
        return avatar;
    }

    /// <summary>
    /// BindClass turns each class on while its bound value is true. The "ok" and "bad" classes are
    /// bound independently, so an item with both true carries both.
    /// </summary>
    private static Control CreateCheckText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new ReflectionBinding("Detail"));
        text.VerticalAlignment = VerticalAlignment.Center;
        text.Margin = new Thickness(12, 0, 12, 0);
        text.BindClass("ok", new ReflectionBinding("IsOk"), null);
        text.BindClass("bad", new ReflectionBinding("IsBad"), null);
        return text;
    }
}
