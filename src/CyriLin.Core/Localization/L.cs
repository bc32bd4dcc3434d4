using System.ComponentModel;
using System.Globalization;

namespace CyriLin.Core.Localization;

/// <summary>
/// Translates the program's texts. The key is the exact Spanish text; in Spanish it is returned as is,
/// in English it is looked up in <see cref="EnUi"/> and then <see cref="EnServices"/> (the key when absent).
/// </summary>
public static class L
{
    private static readonly CultureInfo Spanish = CultureInfo.GetCultureInfo("es-SV");
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");

    /// <summary>"es" or "en".</summary>
    public static string Language { get; private set; } = "es";

    /// <summary>Raised after <see cref="SetLanguage"/> changes the language.</summary>
    public static event Action? Changed;

    public static string T(string es)
    {
        if (Language != "en" || es is null) return es!;
        return EnUi.Map.TryGetValue(es, out var en) || EnServices.Map.TryGetValue(es, out en) ? en : es;
    }

    public static string F(string es, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(es), args);

    /// <summary>English when the operating system speaks English, Spanish otherwise.</summary>
    public static string DefaultLanguage() =>
        CultureInfo.InstalledUICulture.TwoLetterISOLanguageName == "en" ? "en" : "es";

    public static void SetLanguage(string code)
    {
        Language = code == "en" ? "en" : "es";
        var culture = Language == "en" ? English : Spanish;
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
        Changed?.Invoke();
    }
}

/// <summary>
/// Bindable face of <see cref="L"/>: views bind the indexer, and one of the change-notifying
/// properties so that their texts are read again when the language changes.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    public static Loc Instance { get; } = new();

    private Loc() => L.Changed += () =>
    {
        Version++;
        foreach (var name in new[] { "Item[]", nameof(Version), nameof(CurrentCulture), nameof(CurrentLanguage) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key] => L.T(key);

    /// <summary>Rises at every language change.</summary>
    public int Version { get; private set; }

    public CultureInfo CurrentCulture => CultureInfo.CurrentCulture;

    public string CurrentLanguage => L.Language;
}
