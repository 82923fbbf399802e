/*
 * Each Validate method returns a localized error message, or null when the value passes. Payload
 * builds a profile update in which name and phone stay null unless they differ from the current
 * user, and Strength scores a password from 0 to 4.
 */
using System.Linq;
using System.Text.RegularExpressions;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Account;

/// <summary>
/// Personal-information + change-password rules: field validation, the
/// changed-fields-only update payload and the password strength score.
/// </summary>
public static partial class ProfileMath
{
    public const int PasswordMin = 6;

    /// <summary>
    /// Allows an optional leading '+' and then one or more digits, with no length bounds. For
    /// example, "+96512345678" matches and "12-34" does not.
    /// </summary>
    [GeneratedRegex(@"^\+?\d+$")]
    private static partial Regex PhoneRx();

    public static string? ValidateName(string? v, ILocalizer loc)
        => string.IsNullOrWhiteSpace(v) ? loc["Profile_ErrNameRequired"] : null;

    public static string? ValidatePhone(string? v, ILocalizer loc)
    {
        var n = PhoneNumber.Normalize(v);
        // A value that is empty after normalization is reported as missing rather than invalid, so
        // the two cases get distinct messages.
        if (n.Length == 0)
        {
            return loc["Profile_ErrPhoneRequired"];
        }

        return PhoneRx().IsMatch(n) ? null : loc["Profile_ErrPhoneInvalid"];
    }

    public static string? ValidateCurrent(string? v, ILocalizer loc)
        => string.IsNullOrEmpty(v) ? loc["Profile_ErrCurrentRequired"] : null;

    /// <summary>
    /// The checks run in order and only the first failure is returned. With PasswordMin 6, "abc"
    /// gets the length error even when it equals the current password.
    /// </summary>
    public static string? ValidateNew(string? v, string? current, ILocalizer loc)
    {
        if (string.IsNullOrEmpty(v))
        {
            return loc["Profile_ErrNewRequired"];
        }

        if (v.Length < PasswordMin)
        {
            return loc.Format("Profile_ErrPasswordMin", PasswordMin);
        }

        return v == current ? loc["Profile_ErrSameAsCurrent"] : null;
    }

    /// <summary>
    /// Null and empty count as equal, so two missing values pass this check.
    /// </summary>
    public static string? ValidateConfirm(string? v, string? password, ILocalizer loc)
        => (v ?? "") == (password ?? "") ? null : loc["Profile_ErrMismatch"];

    /// <summary>Name and phone travel only when changed (null = untouched);
    /// the image is passed through as given.</summary>
    public static ProfileUpdate Payload(string name, string phone, FileUpload? image, User? user)
    {
        var trimmedName = name.Trim();
        var normalizedPhone = PhoneNumber.Normalize(phone);
        // The name is compared after trimming and the phone after normalization, each against the
        // user's value or "" when there is no user. With a null user, any non-empty name is sent
        // and an empty one becomes null.
        return new ProfileUpdate(
            Name: trimmedName != (user?.Name ?? "") ? trimmedName : null,
            Phone: normalizedPhone != (user?.Phone ?? "") ? normalizedPhone : null,
            Image: image);
    }

    /// <summary>+1 length 8, the mixed-case pair counting once, digit, symbol.</summary>
    public static int Strength(string? password)
    {
        if (string.IsNullOrEmpty(password))
        {
            return 0;
        }

        var score = 0;
        if (password.Length >= 8)
        {
            score++;
        }

        // Lowercase and uppercase add only one point together, and only when both are present.
        if (password.Any(char.IsAsciiLetterLower) && password.Any(char.IsAsciiLetterUpper))
        {
            score++;
        }

        if (password.Any(char.IsAsciiDigit))
        {
            score++;
        }

        // Any character that is not an ASCII letter or digit counts here, including spaces and
        // non-ASCII letters. "Abcdefg1!" scores 4: length 9, mixed case, a digit and '!'.
        if (password.Any(c => !char.IsAsciiLetterOrDigit(c)))
        {
            score++;
        }

        return Math.Min(score, 4);
    }
}
