using System.Globalization;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.Training;

/// <summary>Text helpers shared by the course screens and bodies.</summary>
public static class TrainingText
{
    /// <summary>Arabic-Indic and Extended Arabic-Indic digits become ASCII; null becomes "".</summary>
    public static string ToAsciiDigits(string? value) => Content.ContentText.ToAsciiDigits(value);

    /// <summary>The trimmed text, or null when it is blank — optional fields are sent as absent.</summary>
    public static string? Optional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>A number field's digits once spaces and thousands separators are dropped: "25 000" → "25000".</summary>
    public static string CleanNumber(string? value) => Content.CardRules.CleanNumber(value);

    /// <summary>Whether a price reads as a number above zero ("0" and "" mean no price).</summary>
    public static bool HasPrice(string? price) =>
        decimal.TryParse(CleanNumber(price), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) && amount > 0;

    /// <summary>The YYYY-MM-DD part of an API timestamp; "—" when there is none.</summary>
    public static string FormatApiDate(string? value) => Content.ContentText.Date(value);

    /// <summary>The push whose numbers match (trimmed, any digit script), or null.</summary>
    public static LibraryItem? FindPush(IReadOnlyList<LibraryItem> pushes, string numbers)
    {
        var wanted = ToAsciiDigits(numbers).Trim();
        return pushes.FirstOrDefault(p => ToAsciiDigits(p.Numbers).Trim() == wanted);
    }

    /// <summary>Picks the "_One" or "_Other" form of the key by count.</summary>
    public static string Plural(ILocalizer loc, string key, int count) =>
        loc.Format(count == 1 ? $"{key}_One" : $"{key}_Other", Formatters.Number(count));

    /// <summary>The suggested title of a copy: the source title followed by the suffix.</summary>
    public static string CopyTitle(string? title, string suffix) =>
        string.IsNullOrWhiteSpace(title) ? suffix : title.Trim() + " " + suffix;
}
