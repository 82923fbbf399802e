using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Account;

/// <summary>
/// Single-gym registration validation + its two wire payload forms.
/// </summary>
public static partial class GymProfileMath
{
    public static readonly IReadOnlyList<string> Genders = ["male", "female", "mixed"];

    [GeneratedRegex(@"^-?\d+(\.\d+)?$")]
    private static partial Regex CoordinateRx();

    [GeneratedRegex(@"^\+?\d{6,15}$")]
    private static partial Regex GymPhoneRx();

    public static string? NormalizeGender(string? value)
    {
        // Any other value, including null and case variants like "Male", comes back null.
        var gender = value == "both" ? "mixed" : value; // legacy "both" means "mixed"
        return gender is not null && Genders.Contains(gender) ? gender : null;
    }

    /// <summary>
    /// null = empty (omitted from the payload), NaN = unusable. The input is
    /// normalized and the Arabic decimal mark and comma are folded to '.'
    /// before the strict shape match.
    /// </summary>
    public static double? ParseCoordinate(string? value)
    {
        // Digits pass through PhoneNumber.Normalize first, so the same normalization applies to
        // phones and coordinates; "30,5" and "30٫5" both become 30.5.
        var s = PhoneNumber.Normalize(value).Replace('٫', '.').Replace(',', '.');
        if (s == "")
        {
            return null;
        }

        // The pattern needs digits on both sides of the point, so "30." or ".5" return NaN, not
        // null.
        return CoordinateRx().IsMatch(s) ? double.Parse(s, CultureInfo.InvariantCulture) : double.NaN;
    }

    public static string? ValidateName(string? name, ILocalizer loc)
    {
        var n = (name ?? "").Trim();
        if (n.Length == 0)
        {
            return loc["GymProfile_ErrNameRequired"];
        }

        // The 255 limit counts the trimmed name.
        return n.Length > 255 ? loc["GymProfile_ErrNameTooLong"] : null;
    }

    public static string? ValidateCoordinate(string? value, string? other, int max, ILocalizer loc)
    {
        var n = ParseCoordinate(value);
        var o = ParseCoordinate(other);
        // An empty coordinate is only an error when its partner is filled; both empty is valid.
        if (n is not double v)
        {
            return o is not null ? loc["GymProfile_ErrBothCoordinates"] : null;
        }

        // max is the allowed absolute bound, e.g. 90 for latitude and 180 for longitude, checked
        // against the parsed value.
        return double.IsNaN(v) || Math.Abs(v) > max
            ? loc.Format("GymProfile_ErrCoordinate", max)
            : null;
    }

    public static string? ValidatePhone(string? value, ILocalizer loc)
    {
        var n = PhoneNumber.Normalize(value);
        return n.Length == 0 || GymPhoneRx().IsMatch(n) ? null : loc["Profile_ErrPhoneInvalid"];
    }

    /// <summary>v1 path parts: only a changed name or a changed city is sent;
    /// an unchanged or empty one travels as null.</summary>
    public static LegacyGymUpdate LegacyPayload(string name, int? cityId, FileUpload? logo, GymProfile? gym)
    {
        // Comparison is against the trimmed name, so adding only spaces around an unchanged name
        // sends null; clearing the name also sends null unless the stored name was non-empty.
        var trimmed = name.Trim();
        return new LegacyGymUpdate(
            trimmed != (gym?.Name ?? "") ? trimmed : null,
            cityId is { } c && c != gym?.CityId ? c : null,
            logo);
    }

    /// <summary>v2 form part: a gender outside the known set is dropped.</summary>
    public static MyGymUpdate V2Payload(string name, int? cityId, string? gender, string? lat, string? lng, FileUpload? logo)
        => new(
            name.Trim(),
            cityId,
            gender is not null && Genders.Contains(gender) ? gender : null,
            ParseCoordinate(lat),
            ParseCoordinate(lng),
            logo);

    /// <summary>
    /// Blank phone or address parts become null instead of empty strings.
    /// </summary>
    public static GymContact ContactPayload(string? phone, string? addressAr, string? addressEn)
        => new()
        {
            Phone = OrNull(PhoneNumber.Normalize(phone)),
            Address = new GymAddress { Ar = OrNull(addressAr), En = OrNull(addressEn) },
        };

    public static string? MapUrl(string? lat, string? lng)
    {
        var la = ParseCoordinate(lat);
        var ln = ParseCoordinate(lng);
        // Both coordinates must parse; one empty or malformed side gives no link.
        if (la is not double a || ln is not double b || double.IsNaN(a) || double.IsNaN(b))
        {
            return null;
        }

        // Invariant formatting keeps '.' as the decimal mark so the comma separates only latitude
        // and longitude.
        return FormattableString.Invariant($"https://www.google.com/maps?q={a},{b}");
    }

    /// <summary>
    /// Six decimals, e.g. 30.1234567 gives "30.123457"; trailing zeros are not kept.
    /// </summary>
    public static string RoundCoordinate(double n)
        => Math.Round(n, 6).ToString(CultureInfo.InvariantCulture);

    private static string? OrNull(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
