using System.Globalization;
using System.Text.RegularExpressions;

namespace ElmeRo.Core.Content;

/// <summary>
/// Rules of a membership card — what the API accepts and rejects.
/// </summary>
public static class CardRules
{
    /// <summary>Ten years — anything past it is a typo, not a plan.</summary>
    public const int MaxDays = 3650;

    private static readonly Regex Decimal = new(@"^\d+(\.\d+)?$", RegexOptions.CultureInvariant);
    private static readonly Regex Whole = new(@"^\d+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches spaces, commas and the Arabic thousands separator one character at a time, so '25
    /// 000' and '25,000' both become '25000'.
    /// </summary>
    private static readonly Regex Separators = new(@"[\s,٬]", RegexOptions.CultureInvariant);

    /// <summary>The digits a field holds once spaces and thousands separators are dropped.</summary>
    public static string CleanNumber(string? value) => Separators.Replace(ContentText.ToAsciiDigits(value), "").Trim();

    /// <summary>
    /// One card as the form shows it. Prices a centre typed as '25 000' lose the
    /// separator before they become editable.
    /// </summary>
    public static CardValues ToValues(GymCard? card) =>
        card is null ? new CardValues("", "", "") : new CardValues(card.Name ?? "", CleanNumber(card.Price), CleanNumber(card.Days));

    /// <summary>What the form holds, cleaned, as the API takes it.</summary>
    public static CardValues ToInput(CardValues v) => new(v.Name.Trim(), CleanNumber(v.Price), CleanNumber(v.Days));

    /// <summary>Null when valid — a resource key otherwise.</summary>
    public static string? ValidateName(string v) =>
        v.Trim().Length == 0 ? "Cards_ErrNameRequired"
        : v.Trim().Length > 255 ? "Cards_ErrTooLong" : null;

    public static string? ValidatePrice(string value)
    {
        var clean = CleanNumber(value);
        if (clean.Length == 0) return "Cards_ErrPriceRequired";
        // The regex rules out signs, exponents and a leading or trailing dot that TryParse with
        // NumberStyles.Number would otherwise accept; zero is rejected as a price.
        return Decimal.IsMatch(clean) && decimal.TryParse(clean, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v > 0
            ? null : "Cards_ErrPriceInvalid";
    }

    public static string? ValidateDays(string value)
    {
        var clean = CleanNumber(value);
        if (clean.Length == 0) return "Cards_ErrDaysRequired";
        // Whole plus NumberStyles.None keeps the days a plain positive integer; 3651 or '30.5'
        // fail.
        return Whole.IsMatch(clean) && int.TryParse(clean, NumberStyles.None, CultureInfo.InvariantCulture, out var v) && v is >= 1 and <= MaxDays
            ? null : "Cards_ErrDaysInvalid";
    }

    /// <summary>Null for anything that is not a number — never an error state.</summary>
    public static decimal? Number(string? value) =>
        decimal.TryParse(CleanNumber(value), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
}

/// <summary>What the card form holds — unvalidated, exactly as typed.</summary>
public sealed record CardValues(string Name, string Price, string Days);
