using System.Globalization;

namespace ElmeRo.Core.Finance;

/// <summary>
/// Money reads as typed: the digits are kept as a decimal, never rounded through
/// a double. Arabic-Indic and extended Arabic-Indic digits are mapped to ASCII,
/// the Arabic decimal separator to a point, and grouping separators are dropped.
/// </summary>
public static class Amounts
{
    /// <summary>The typed amount, or <c>null</c> when it is not a number.</summary>
    public static decimal? Parse(string? text)
    {
        // Blank input is treated as missing, not zero.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var sb = new List<char>(text.Length);
        foreach (var c in text)
        {
            if (c is >= '\u0660' and <= '\u0669') sb.Add((char)('0' + (c - '\u0660'))); // Arabic-Indic
            else if (c is >= '\u06F0' and <= '\u06F9') sb.Add((char)('0' + (c - '\u06F0'))); // Extended AI
            else if (c == '\u066B') sb.Add('.');                                          // Arabic decimal separator
            else if (c is ' ' or ',' or '\u00A0' or '\u066C' or '\u202F') continue;          // separators
            else sb.Add(c);
        }
        // No exponent or thousands style is allowed, so "1e3" fails; invariant culture keeps the
        // point as the separator whatever the thread culture is.
        return decimal.TryParse(new string([.. sb]), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>An amount as an editable field value — invariant,
    /// without the currency and grouping <see cref="Overview.Formatters.Number"/> adds.</summary>
    public static string ToInput(decimal? value) =>
        value is { } d ? d.ToString("0.##", CultureInfo.InvariantCulture) : "";
}
