using System;
using System.ComponentModel;
using System.Globalization;

namespace AppAnimation2d.App.Localization;

/// <summary>
/// Runtime-switchable localization. Bindings read the indexer (<c>Loc.Instance[key]</c>);
/// changing <see cref="ActiveLanguage"/> notifies every view bound to it so all labels flip
/// instantly, with no restart. Spanish is the default language.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    public static Loc Instance { get; } = new();

    /// <summary>
    /// Spanish until SetPreference runs, even though Preference starts as "auto" and the OS
    /// language is not consulted yet.
    /// </summary>
    private bool _spanish = true; // default Spanish
    public string Preference { get; private set; } = "auto";

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? LanguageChanged;

    public string ActiveLanguage => _spanish ? "es" : "en";
    /// <summary>
    /// Keeps the user's own culture when its language matches the active one, so regional formats
    /// survive; otherwise uses the neutral "es" or "en" culture.
    /// </summary>
    public CultureInfo Culture => CultureInfo.CurrentCulture.TwoLetterISOLanguageName == ActiveLanguage ? CultureInfo.CurrentCulture : CultureInfo.GetCultureInfo(ActiveLanguage);

    public string this[string key]
    {
        get
        {
            // A missing key shows as the key itself rather than failing, so an untranslated label
            // is visible on screen.
            if (!Strings.All.TryGetValue(key, out var pair)) return key;
            return _spanish ? pair.es : pair.en;
        }
    }

    /// <summary>Translation of <paramref name="key"/>. Static accessor for non-MVVM call sites.</summary>
    public static string T(string key) => Instance[key];

    /// <summary>True when <paramref name="key"/> has an entry in the table, so a dynamically
    /// composed key can be probed before it is shown.</summary>
    public static bool Has(string key) => Strings.All.ContainsKey(key);

    /// <summary>Translation formatted with the current culture.</summary>
    public static string F(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, Instance[key], args);

    /// <summary><paramref name="preference"/> is "es", "en", or "auto" (follow OS). Anything else
    /// is treated as "auto"; an OS language other than Spanish shows English.</summary>
    public void SetPreference(string preference)
    {
        Preference = preference is "es" or "en" ? preference : "auto";
        // Auto follows the UI culture's two-letter language, so any language other than "es" (say
        // "ca") shows English.
        var effective = Preference == "auto" ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : Preference;
        _spanish = effective == "es";
        // "Item[]" is the name binding engines listen for to refresh every indexer binding at
        // once.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));      // whole indexer
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveLanguage)));
        LanguageChanged?.Invoke();
    }
}
