using System.Globalization;
using System.Text.RegularExpressions;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Members;

/// <summary>The editable inputs of the player form — shared by Add and Edit; what differs between them (which fields are
/// required, or shown at all) is decided in <see cref="PlayerForm"/>, not here. All text starts empty, the gender at "Male"; the
/// dates are null when not given, the city is its id or null.</summary>
public sealed record PlayerFormValues
{
    /// <summary>
    /// Required when adding and editing; whitespace alone counts as empty.
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>Typed as-is — the write normalises it.</summary>
    public string Phone { get; init; } = "";
    /// <summary>Add: the account's password (required); Edit: the new password, "" leaves it alone.</summary>
    public string Password { get; init; } = "";
    /// <summary>
    /// Defaults to "Male" so a new form always has a gender picked.
    /// </summary>
    public string Gender { get; init; } = "Male";
    /// <summary>The city, or null.</summary>
    public int? CityId { get; init; }
    /// <summary>The birthday, or null (optional everywhere).</summary>
    public DateTime? Birthday { get; init; }
    /// <summary>
    /// Normalised like a phone number before sending, then dropped when empty.
    /// </summary>
    public string CardNumber { get; init; } = "";
    /// <summary>
    /// Sent trimmed, or omitted when only whitespace.
    /// </summary>
    public string Notes { get; init; } = "";
    /// <summary>Add only: "and subscribe to a package" is on.</summary>
    public bool WithSubscription { get; init; } = true;
    /// <summary>The package's membership-card id, or null.</summary>
    public int? CardId { get; init; }
    /// <summary>The starting date, or null (now, when sent).</summary>
    public DateTime? StartDate { get; init; }
}

/// <summary>Validation and write-body building for the player form.</summary>
public static partial class PlayerForm
{
    /// <summary>The minimum password length.</summary>
    public const int MinPassword = 6;

    /// <summary>7 to 15 digits behind an optional plus.</summary>
    [GeneratedRegex(@"^\+?\d{7,15}$")]
    private static partial Regex PhonePattern();

    /// <summary>Adding: empty, default gender, the starting date defaulted to
    /// now, and the member's home city preselected when there is one.</summary>
    public static PlayerFormValues Empty(int? cityId, DateTime now) =>
        new() { CityId = cityId, StartDate = now };

    /// <summary>Editing: the form filled from an existing member — the gender mapped to the canonical value (an unknown one kept as recorded), the city from its id or its nested city, the birthday as a day (empty if its stored day isn't a date),
    /// the card number and notes from it, and "with a subscription" off.</summary>
    public static PlayerFormValues FromPlayer(Member p) => new()
    {
        Name = p.Name ?? "",
        Phone = p.Phone ?? "",
        Gender = PlayerMath.NormalizeGender(p.Gender) ?? p.Gender ?? "",
        CityId = p.CityId ?? p.City?.Id,
        Birthday = ParseDay(PlayerMath.DateOnly(p.Birthday)),
        CardNumber = p.CardNumber ?? "",
        Notes = p.Notes ?? "",
        WithSubscription = false,
    };

    /// <summary>The validation result by field key → resource key to show; empty means valid.
    /// <paramref name="today"/> bounds the birthday (it can't be in the future).</summary>
    public static Dictionary<string, string> Validate(
        PlayerFormValues v, bool editing, string? originalPhone, DateOnly today)
    {
        var errors = new Dictionary<string, string>();

        // Each check writes its own key, so one field shows at most one message; a later check on
        // the same key would overwrite an earlier one.
        if (string.IsNullOrWhiteSpace(v.Name))
            errors["name"] = "Players_V_NameRequired";

        // The normalised form is what gets checked and compared, so spacing or formatting typed by
        // the user never decides the outcome.
        var phone = PhoneNumber.Normalize(v.Phone);
        if (phone.Length == 0)
            errors["phone"] = "Players_V_PhoneRequired";
        else if (editing && !string.IsNullOrEmpty(originalPhone)
                         && phone == PhoneNumber.Normalize(originalPhone))
        {
            // unchanged — not re-checked
        }
        else if (!PhonePattern().IsMatch(phone))
            errors["phone"] = "Players_V_PhoneInvalid";

        // Adding always needs a password of at least six characters; editing checks one only when
        // something was typed, since "" keeps the current password.
        if (!editing || v.Password.Length > 0)
            if (v.Password.Length < MinPassword)
                errors["password"] = "Players_V_PasswordMin";

        // Gender and city are required only when adding; an edit may leave them empty, and the
        // update body then omits them.
        if (!editing && string.IsNullOrEmpty(v.Gender))
            errors["gender"] = "Players_V_GenderRequired";
        if (!editing && v.CityId is null)
            errors["city"] = "Players_V_CityRequired";

        // Only the day is compared, so a birthday of today passes whatever its time part holds.
        if (v.Birthday is { } b && DateOnly.FromDateTime(b) > today)
            errors["birthday"] = "Players_V_BirthdayFuture";

        // The package and the starting date matter only when adding with a subscription; editing
        // never subscribes.
        if (!editing && v.WithSubscription)
        {
            if (v.CardId is null)
                errors["card"] = "Players_V_CardRequired";
            if (v.StartDate is null)
                errors["start"] = "Players_V_StartRequired";
        }
        return errors;
    }

    /// <summary>Trimmed, or null if empty (the write omits nulls).</summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>A date as the day form the API expects (<c>yyyy-MM-dd</c>), or null.</summary>
    private static string? Day(DateTime? d) =>
        d is null ? null : d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>An ISO date's day, or null when it isn't one.</summary>
    private static DateTime? ParseDay(string? s) =>
        s is not null && DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;

    /// <summary>The fields the create write sends, keyed as the API expects — the phone normalised, text trimmed (an empty card number or notes become null so they're omitted).</summary>
    public static Dictionary<string, object?> CreateBody(PlayerFormValues v) => new()
    {
        ["name"]        = v.Name.Trim(),
        ["phone"]       = PhoneNumber.Normalize(v.Phone),
        ["password"]    = v.Password,
        ["gender"]      = v.Gender,
        ["city_id"]     = v.CityId,
        ["birthday"]    = Day(v.Birthday),
        ["card_number"] = Clean(PhoneNumber.Normalize(v.CardNumber)),
        ["notes"]       = Clean(v.Notes),
    };

    /// <summary>The "start" form value as the API takes it — "yyyy-MM-dd HH:mm:ss"; an absent date falls back to now.</summary>
    public static string StartDateText(DateTime? start, DateTime now) =>
        (start ?? now).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>The fields the update write sends, keyed as the API expects — the profile fields plus the password only when one was typed.</summary>
    public static Dictionary<string, object?> UpdateBody(PlayerFormValues v)
    {
        // The gender and city are added below only when set, so an edit that clears them leaves
        // the stored values alone.
        var body = new Dictionary<string, object?>
        {
            ["name"]        = v.Name.Trim(),
            ["phone"]       = PhoneNumber.Normalize(v.Phone),
            ["birthday"]    = Day(v.Birthday),
            ["card_number"] = Clean(PhoneNumber.Normalize(v.CardNumber)),
            ["notes"]       = Clean(v.Notes),
        };
        if (!string.IsNullOrEmpty(v.Gender)) body["gender"] = v.Gender;
        if (v.CityId is { } city) body["city_id"] = city;
        // An empty password is never sent, which keeps the stored one.
        if (v.Password.Length > 0) body["password"] = v.Password;   // only when re-setting it
        return body;
    }
}
