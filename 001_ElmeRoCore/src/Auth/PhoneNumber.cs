namespace ElmeRo.Core.Auth;

/// <summary>
/// A phone number as the gym server wants to type it: North Africa dials on a Latin
/// keyboard, so Arabic-Indic digits are folded back, and every space is dropped — the same
/// normalisation the legacy gym app applied on its key handler.
/// </summary>
public static class PhoneNumber
{
    public static string Normalize(string? value)
    {
        // Null or empty gives an empty string, never null.
        if (string.IsNullOrEmpty(value)) return "";

        // Trim removes surrounding whitespace of every kind; the Replace below removes only
        // ordinary spaces left inside.
        var chars = value.Trim().ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            //  ٠..٩ and ۰..۹ — a second dialling layout in the deployment region.
            if (c >= '\u0660' && c <= '\u0669') chars[i] = (char)('0' + (c - '\u0660'));
            else if (c >= '\u06F0' && c <= '\u06F9') chars[i] = (char)('0' + (c - '\u06F0'));
        }

        // There is no space to type on a phone number; one in the middle would otherwise sign
        // the same account in on one gym and not another.
        return new string(chars).Replace(" ", "", StringComparison.Ordinal);
    }
}
