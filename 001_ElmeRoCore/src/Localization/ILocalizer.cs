namespace ElmeRo.Core.Localization;

using System;
using System.ComponentModel;
using System.Globalization;

/// <summary>String lookup that screens bind to, keyed like <c>Common.Save</c>.</summary>
public interface ILocalizer : INotifyPropertyChanged
{
    /// <summary>The text stored under <paramref name="key"/>.</summary>
    string this[string key] { get; }

    /// <summary>
    /// The text under <paramref name="key"/> with positional arguments substituted in.
    /// Bindings cannot call methods, so they keep the indexer; this is for code.
    /// </summary>
    string Format(string key, params object[] args);

    /// <summary>The language currently loaded, as its code.</summary>
    string Language { get; }

    /// <summary>The culture screens use for dates and numbers.</summary>
    CultureInfo Culture { get; }

    /// <summary>Whether the UI should be laid out right to left.</summary>
    bool IsRightToLeft { get; }

    /// <summary>Switches language at runtime.</summary>
    void SetLanguage(string language);

    /// <summary>Raised after the active language changes.</summary>
    event EventHandler LanguageChanged;
}
