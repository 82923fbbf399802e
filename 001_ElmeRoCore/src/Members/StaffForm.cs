using System.Globalization;
using System.Text.RegularExpressions;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Members;

/// <summary>
/// Staff (admin / captain) create-and-edit: validates a dialog's values and builds the create
/// and update requests from them.
///
/// v1 gyms treat admin and captain as two fixed ratings, so a staff member's rating is
/// <see cref="StaffFormValues.Kind"/>. v2 replaced the ratings with roles, and the form picks
/// a role instead.
/// </summary>
public static partial class StaffForm
{
    /// <summary>The shortest password the form accepts — six characters.</summary>
    public const int PasswordMin = 6;

    /// <summary>v1's two ratings, used only for a gym without roles.</summary>
    public const int AdminRuleId = 2;
    /// <summary>
    /// These ids are sent as `rule_id` for a v1 gym and also act as the fallback in KindOf when a
    /// member has no rule name.
    /// </summary>
    public const int CaptainRuleId = 3;

    /// <summary>
    /// This accepts an optional leading plus followed by digits only. It runs on the normalized
    /// number, so "+123" passes, while "+" alone and "12-34" fail.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\+?\d+$")]
    private static partial Regex PhonePattern();

    /// <summary>The rating a member currently holds — captain unless they say admin.</summary>
    public static StaffKind KindOf(Member m)
    {
        // The name is trimmed and lowercased, so " Admin " counts as admin. A null rule or name
        // falls through to the id check below.
        return m.Rule?.Name?.Trim().ToLowerInvariant() switch
        {
            "admin" => StaffKind.Admin,
            "captain" => StaffKind.Captain,
            // No rule on the row: fall back to the id, and default to captain.
            _ => m.RuleId == AdminRuleId ? StaffKind.Admin : StaffKind.Captain,
        };
    }

    /// <summary>The values a dialog starts from — every field a person might want to correct.</summary>
    public static StaffFormValues Initial(Member? m) => m is null ? new StaffFormValues() : new StaffFormValues
    {
        Kind = KindOf(m),
        RoleId = (m.Role?.Id ?? 0) > 0 ? m.Role!.Id : null,
        Name = m.Name ?? "",
        Phone = m.Phone ?? "",
        CityId = m.CityId ?? m.City?.Id,
        Gender = PlayerMath.NormalizeGender(m.Gender) ?? m.Gender,
        Birthday = BirthdayValue(m.Birthday),
        CardNumber = m.CardNumber ?? "",
        Notes = m.Notes ?? "",
        // Password is never pre-filled — leaving it empty is "keep the current one".
    };

    /// <summary>The calendar date inside a member or player timestamp, or null when there isn't one.</summary>
    public static DateTime? BirthdayValue(string? value)
    {
        // A missing value, or a date part that isn't exactly yyyy-MM-dd, gives null rather than an
        // error.
        var day = PlayerMath.DateOnly(value);
        return day is not null
            && DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d
                : null;
    }

    /// <summary>Validation messages are the <c>Staff_E_*</c> localization keys.</summary>
    /// <returns>Errors keyed by field (<c>name</c>, <c>phone</c>, <c>password</c>, <c>city</c>, <c>gender</c>, <c>role</c>).</returns>
    public static Dictionary<string, string> Validate(StaffFormValues v, bool editing, bool isV2)
    {
        var errors = new Dictionary<string, string>();
        if (string.IsNullOrWhiteSpace(v.Name)) errors["name"] = "Staff_E_NameRequired";
        var phone = PhoneNumber.Normalize(v.Phone);
        // The format is checked only on a non-empty number, so a blank phone reports the required
        // error alone.
        if (phone.Length == 0) errors["phone"] = "Staff_E_PhoneRequired";
        else if (!PhonePattern().IsMatch(phone)) errors["phone"] = "Staff_E_PhoneInvalid";
        if (v.Password.Length == 0)
        {
            // Only a new member must have a password; an edit keeps the current one.
            if (!editing) errors["password"] = "Staff_E_PasswordRequired";
        }
        else if (v.Password.Length < PasswordMin) errors["password"] = "Staff_E_PasswordMin";
        // CreateFields writes an empty `city_id` when this is null, so this check must pass before
        // a create is sent.
        if (v.CityId is null) errors["city"] = "Staff_E_CityRequired";
        if (string.IsNullOrEmpty(v.Gender)) errors["gender"] = "Staff_E_GenderRequired";
        // A v1 gym is told admin or captain by its ratings, so it has no position to pick.
        if (isV2 && v.RoleId is null) errors["role"] = "Staff_E_RoleRequired";
        return errors;
    }

    private static string? Day(DateTime? d)
        => d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string? Opt(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static string Id(int i)
        => i.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Everything a create sends — optional fields only when they hold a value.
    /// </summary>
    public static Dictionary<string, string> CreateFields(StaffFormValues v)
    {
        // Required fields are always present, even when empty. Optional ones are added only when
        // they hold text, so a create never sends an empty optional field.
        var fields = new Dictionary<string, string>
        {
            ["name"] = v.Name.Trim(),
            ["phone"] = PhoneNumber.Normalize(v.Phone),
            ["city_id"] = v.CityId is { } c ? Id(c) : "",
            ["gender"] = v.Gender ?? "",
        };
        // The password is sent untrimmed, so spaces count toward its length and its value.
        if (v.Password.Length > 0) fields["password"] = v.Password;
        if (Day(v.Birthday) is { } day) fields["birthday"] = day;
        if (Opt(v.CardNumber) is { } card) fields["card_number"] = card;
        if (Opt(v.Notes) is { } notes) fields["notes"] = notes;
        return fields;
    }

    /// <summary>
    /// Only what changed.
    /// </summary>
    public static Dictionary<string, string> UpdateFields(StaffFormValues v, StaffFormValues initial, bool isV2)
    {
        var fields = new Dictionary<string, string>();

        // Names are compared after trimming, so a whitespace-only edit sends nothing.
        if (v.Name.Trim() != initial.Name.Trim()) fields["name"] = v.Name.Trim();

        var phone = PhoneNumber.Normalize(v.Phone);
        if (phone != PhoneNumber.Normalize(initial.Phone)) fields["phone"] = phone;

        // Clearing the city sends nothing, so an update can change the city but never remove it.
        if (v.CityId != initial.CityId && v.CityId is { } c) fields["city_id"] = Id(c);
        // Unlike the city, a cleared gender is sent as an empty string.
        if (v.Gender != initial.Gender) fields["gender"] = v.Gender ?? "";
        // A typed password is sent every time, even if it matches the current one, because the
        // current one is never known here.
        if (v.Password.Length > 0) fields["password"] = v.Password;
        // A cleared birthday, card number or notes value is sent as an empty string rather than
        // left out. Create leaves these out instead.
        if (Day(v.Birthday) != Day(initial.Birthday)) fields["birthday"] = Day(v.Birthday) ?? "";
        if (Opt(v.CardNumber) != Opt(initial.CardNumber)) fields["card_number"] = Opt(v.CardNumber) ?? "";
        if (Opt(v.Notes) != Opt(initial.Notes)) fields["notes"] = Opt(v.Notes) ?? "";

        // v1 still takes the rating as a plain field; v2 takes no rating here.
        if (!isV2 && v.Kind != initial.Kind) fields["rule_id"] = Id(v.Kind == StaffKind.Admin ? AdminRuleId : CaptainRuleId);

        return fields;
    }
}
