using System.Globalization;
using System.Text.RegularExpressions;

namespace ElmeRo.Core.Content;

/// <summary>
/// The strings a coach typed for one set's reps — a value <i>'8'</i>, a range
/// <i>'8-10'</i> — or for a pyramid's set by set: <i>'15-12-10-8'</i>.
/// </summary>
public sealed record ParsedScheme(
    SchemeMode Mode,
    int Sets,
    string Reps,
    IReadOnlyList<string> PerSet);

/// <summary>
/// The editor's view of a scheme — the raw numbers string it stores — with the two
/// shapes our own dropdowns offer: <i>3 × 10-8</i> and a pyramid.
/// </summary>
public sealed record SchemeValues(
    SchemeMode Mode,
    string Sets,
    string Reps,
    string Pyramid);

public static class SchemeText
{
    /// <summary>A set is a few minutes in a gym — more than this is a mistake, not a workout.</summary>
    public const int MaxSets = 20;

    public static readonly IReadOnlyList<string> Presets = ["3 × 10", "4 × 12", "5 × 5", "3 × 8-12", "12-10-8", "15-12-10-8"];

    private static readonly Regex Times = new(@"[x×X*]", RegexOptions.CultureInvariant);
    private static readonly Regex Separators = new(@"[\s,،\-–/]+", RegexOptions.CultureInvariant);
    private static readonly Regex RepsPattern = new(@"^[0-9]{1,3}(-[0-9]{1,3})?$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Two to twenty numbers of up to three digits each: one hyphen between numbers, nineteen at
    /// most.
    /// </summary>
    private static readonly Regex PyramidPattern = new(@"^[0-9]{1,3}(-[0-9]{1,3}){1,19}$", RegexOptions.CultureInvariant);
    private static readonly Regex Digits = new(@"^[0-9]+$", RegexOptions.CultureInvariant);
    private static readonly Regex LeadingInt = new(@"^\s*([0-9]+)", RegexOptions.CultureInvariant);

    /// <summary>The reps as stored: digits and single hyphens, no spaces — what validation accepts.</summary>
    public static string Normalize(string? value) =>
        string.Join("-", Separators.Split(ContentText.ToAsciiDigits(value).Trim()).Where(p => p.Length > 0));

    public static ParsedScheme Parse(string? numbers)
    {
        var raw = ContentText.ToAsciiDigits(numbers ?? "").Trim();

        if (Times.IsMatch(raw)) // <sets> × <reps>
        {
            var parts = Times.Split(raw);
            // Only the leading digits before the × count, so '3 sets × 10' gives 3; with no
            // digits, sets is 0 and the whole scheme reads as empty.
            var sets = LeadingInt.Match(parts[0]) is { Success: true } m && int.TryParse(m.Groups[1].Value, out var n) ? n : 0;
            var reps = Normalize(string.Concat(parts.Skip(1)));
            // PerSet is capped at MaxSets even when Sets is larger, e.g. '50 × 10' keeps Sets 50
            // but lists 20 entries.
            return sets > 0 && RepsPattern.IsMatch(reps)
                ? new ParsedScheme(SchemeMode.Fixed, sets, reps, Enumerable.Repeat(reps, Math.Min(sets, MaxSets)).ToList())
                : new ParsedScheme(SchemeMode.Fixed, 0, "", []);
        }

        // Tokens that are not pure digits are silently dropped, so '12-abc-8' reads as a two-set
        // pyramid '12-8'.
        var perSet = Separators.Split(raw).Where(p => Digits.IsMatch(p)).ToList();
        return new ParsedScheme(SchemeMode.Pyramid, perSet.Count, string.Join("-", perSet), perSet);
    }

    /// <summary>The editor's values back into the one string the API stores.</summary>
    public static string Format(SchemeValues v) =>
        v.Mode == SchemeMode.Fixed
            ? $"{(int.TryParse(ContentText.ToAsciiDigits(v.Sets).Trim(), out var n) ? n : 0)} × {Normalize(v.Reps)}"
            : Normalize(v.Pyramid);

    /// <summary>For "is this combination taken" across spellings — a space or a ×.</summary>
    public static string Key(string? numbers)
    {
        var s = Regex.Replace(ContentText.ToAsciiDigits(numbers ?? ""), @"\s+", "");
        // Only the first times sign becomes ×, so '3x10' and '3 × 10' share a key.
        s = Times.Replace(s, "×", 1);
        return Regex.Replace(s, @"[–,،/]", "-");
    }

    public static SchemeValues Empty => new(SchemeMode.Fixed, "4", "12", "");

    public static SchemeValues ToValues(string? numbers)
    {
        if (numbers is null) return Empty;
        var parsed = Parse(numbers);
        if (parsed.Mode == SchemeMode.Fixed && parsed.Sets > 0)
            return new SchemeValues(SchemeMode.Fixed, parsed.Sets.ToString(), parsed.Reps, "");
        // A lone number such as '10' parses as a one-set pyramid; the editor shows it as 1 × 10
        // instead.
        if (parsed.Mode == SchemeMode.Pyramid && parsed.Sets == 1)
            return new SchemeValues(SchemeMode.Fixed, "1", parsed.Reps, "");
        // When nothing parses, the raw text is kept in the pyramid field so the coach can see and
        // correct it.
        return new SchemeValues(SchemeMode.Pyramid, "4", "12", parsed.Reps.Length > 0 ? parsed.Reps : numbers);
    }

    /// <summary>Null when valid — a resource key otherwise.</summary>
    public static string? ValidateSets(SchemeValues v)
    {
        if (v.Mode != SchemeMode.Fixed) return null;
        var ok = int.TryParse(ContentText.ToAsciiDigits(v.Sets).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var sets);
        // The range 1..MaxSets matches the cap Parse uses for PerSet.
        return ok && sets is >= 1 and <= MaxSets ? null : "Sets_ErrSets";
    }

    public static string? ValidateReps(SchemeValues v, IEnumerable<PushScheme> existing, int? editingId)
    {
        if (v.Mode != SchemeMode.Fixed) return null;
        return !RepsPattern.IsMatch(Normalize(v.Reps)) ? "Sets_ErrReps" : Duplicate(v, existing, editingId);
    }

    public static string? ValidatePyramid(SchemeValues v, IEnumerable<PushScheme> existing, int? editingId)
    {
        if (v.Mode != SchemeMode.Pyramid) return null;
        return !PyramidPattern.IsMatch(Normalize(v.Pyramid)) ? "Sets_ErrPyramid" : Duplicate(v, existing, editingId);
    }

    private static string? Duplicate(SchemeValues v, IEnumerable<PushScheme> existing, int? editingId)
    {
        // Keys come from the formatted string, so typed spelling differences such as '3x10' and '3
        // × 10' collide as duplicates.
        var key = Key(Format(v));
        // The scheme being edited is skipped by id so it does not clash with itself; a null
        // editingId skips nothing.
        return existing.Any(p => p.Id != editingId && Key(p.Numbers) == key) ? "Sets_ErrDuplicate" : null;
    }
}
