using System.Runtime.CompilerServices;

using ElmeRo.Core.Localization;

namespace ElmeRo.Core.Api;

/// <summary>No client headers at all (v1 posture).</summary>
public sealed class NoClientHeaders : IClientHeaders
{
    public static readonly NoClientHeaders Instance = new();

    /// <summary>
    /// Returns an empty sequence for every path, so requests carry no X-Client-* headers.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> For(string path) => [];
}

/// <summary>
/// X-Client-* identity. Values are reduced to printable ASCII, trimmed,
/// and capped at 120 characters.
/// </summary>
public sealed class ClientHeaders : IClientHeaders
{
    public const int MaxLength = 120;

    private readonly FeatureFlags _flags;
    private readonly ILocalizer _loc;
    private readonly IClientEnvironment _env;

    public ClientHeaders(FeatureFlags flags, ILocalizer loc, IClientEnvironment env)
    {
        _flags = flags;
        _loc = loc;
        _env = env;
    }

    /// <summary>The current page's name, sent as X-Client-Page.</summary>
    public string Page { get; set; } = "login";

    /// <summary>
    /// An iterator: headers are computed on each enumeration, so a later change to Page or language
    /// shows on the next request.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> For(string path)
    {
        // Identity headers are sent to v2 servers only.
        if (!_flags.IsV2)
        {
            yield break;
        }

        // Only Arabic and English are paired: any language other than "ar" lists "ar" as the
        // fallback, e.g. "fr" sends "fr,ar".
        var other = _loc.Language == "ar" ? "en" : "ar";

        yield return H("X-Client-Platform", "Windows");
        yield return H("X-Client-Surface", "windows");
        yield return H("X-Client-Version", _env.AppVersion);
        yield return H("X-Client-Device", _env.DeviceId);
        yield return H("X-Client-Page", Page);
        yield return H("X-Client-Language", _loc.Language);
        yield return H("X-Client-Languages", _loc.Language + "," + other);
        yield return H("X-Client-Timezone", _env.TimeZone);
        yield return H("X-Client-Screen", _env.Screen);
    }

    private static KeyValuePair<string, string> H(string name, string value) => new(name, Clean(value));

    /// <summary>
    /// ASCII-only, control-free, trimmed, ≤120 chars — the sanitiser every
    /// header value passes through.
    /// </summary>
    public static string Clean(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        var sb = new System.Text.StringBuilder(Math.Min(value.Length, MaxLength));
        foreach (var ch in value)
        {
            // The cap counts kept characters, so dropped non-ASCII characters do not use up the
            // 120; trimming afterwards can shorten the result further.
            if (sb.Length >= MaxLength)
            {
                break;
            }

            // Printable ASCII only: tabs, newlines and non-Latin characters are dropped, which
            // keeps CR/LF out of header values; an all-Arabic value becomes "".
            if (ch is >= (char)0x20 and <= (char)0x7E)
            {
                sb.Append(ch);
            }
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// An IANA identifier for the given zone. `TimeZoneInfo.Id` may be the
    /// Windows registry form ("Iraq Standard Time"), so it is converted,
    /// falling back to "Asia/Baghdad".
    /// </summary>
    public static string IanaZone(TimeZoneInfo zone)
    {
        // Only used when the zone has no IANA id and its Windows id has no IANA equivalent.
        return zone.HasIanaId ? zone.Id : TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : "Asia/Baghdad";
    }
}
