/*
 * Holds the current language and its culture, and looks up display strings from two resource
 * tables. The constructor and SetLanguage both route input through Sanitize and Apply, so Language
 * is only "ar" or "en" and Culture follows it as ar-IQ or en-US. SetLanguage raises its change
 * notices only when the sanitized language actually differs.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace ElmeRo.Core.Localization;

/// <summary>
/// The app's language — Arabic unless English is asked for — and the strings shown in it.
/// </summary>
public sealed class Localizer : ILocalizer, INotifyPropertyChanged
{
    public const string Arabic = "ar";
    public const string English = "en";
    public const string DefaultLanguage = Arabic;

    /// <summary>
    /// The training table below is consulted only when this one has no entry for a key.
    /// </summary>
    internal static readonly ResourceManager Resources = new("ElmeRo.Core.Localization.Strings", typeof(Localizer).Assembly);
    internal static readonly ResourceManager TrainingResources = new("ElmeRo.Core.Localization.TrainingStrings", typeof(Localizer).Assembly);

    public string Language { get; private set; } = DefaultLanguage;

    public CultureInfo Culture { get; private set; } = CultureInfo.InvariantCulture;

    public Localizer(string? language = null) => Apply(Sanitize(language));

    /// <summary>A string by key, from the main table, else the training table, else the key itself.</summary>
    public string this[string key] => Resources.GetString(key, Culture) ?? TrainingResources.GetString(key, Culture) ?? key;

    /// <summary>
    /// Placeholders are filled using Culture, so numbers format per language.
    /// </summary>
    public string Format(string key, params object[] args) => string.Format(Culture, this[key], args);

    public bool IsRightToLeft => Language == Arabic;

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? LanguageChanged;

    public void SetLanguage(string? language)
    {
        var next = Sanitize(language);
        // Example: SetLanguage("EN ") while English sanitizes to "en" and raises nothing.
        if (next == Language) return;
        Apply(next);
        // "Item[]" tells bindings on the indexer to re-read every string.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Culture)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRightToLeft)));
        // Raised after the property notices, when Language and Culture already hold the new
        // values.
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>English for any spelling of it; everything else is Arabic.</summary>
    public static string Sanitize(string? language) => language?.Trim().ToLowerInvariant() switch
    {
        English or "en-us" or "english" => English,
        _ => Arabic,
    };

    private void Apply(string language)
    {
        Language = language;
        Culture = CultureInfo.GetCultureInfo(language == Arabic ? "ar-IQ" : "en-US");
    }
}
