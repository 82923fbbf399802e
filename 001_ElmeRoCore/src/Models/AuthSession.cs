/*
 * Data shapes for the sessions screen. AuthSession describes one sign-in session, with its owner,
 * device details and how it ended. AuthSessionDetail adds address history, a client snapshot and
 * related audit entries. SessionPerson rolls a member's latest session up, and SessionStats
 * carries headline counters. All timestamps stay as the strings received, with no parsing or
 * format check. SessionIp binds its converter through an attribute, so each address inside
 * IpAddresses is read with it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElmeRo.Core.Models;

/// <summary>The user a session belongs to.</summary>
public sealed class SessionUserRef
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public string? Role { get; set; }
    public string? ImageUrl { get; set; }
}

/// <summary>An id + name pair (e.g. who ended a session).</summary>
public sealed class NamedRef
{
    public long Id { get; set; }
    public string? Name { get; set; }
}

/// <summary>
/// Left unsealed so AuthSessionDetail can extend it; reading a detail payload as a plain
/// AuthSession ignores the extra fields by default.
/// </summary>
public class AuthSession
{
    public long Id { get; set; }
    public SessionUserRef? User { get; set; }

    public string? Surface { get; set; }
    public string? Source { get; set; }
    public string? Status { get; set; }
    public bool IsCurrent { get; set; }

    public string? LoginAt { get; set; }
    public string? LastActiveAt { get; set; }

    public string? Ip { get; set; }
    public string? DeviceType { get; set; }
    public string? Device { get; set; }
    public string? Os { get; set; }
    public string? OsVersion { get; set; }
    public string? Browser { get; set; }
    public string? BrowserVersion { get; set; }
    public string? AppVersion { get; set; }
    public string? LastPage { get; set; }

    public string? ExpiresAt { get; set; }

    public string? EndedAt { get; set; }
    public string? EndReason { get; set; }
    public NamedRef? EndedBy { get; set; }
}

/// <summary>An IP address with the time it was seen.</summary>
[JsonConverter(typeof(SessionIpConverter))]
public sealed record SessionIp(
    string Ip,
    string? At = null
);

/// <summary>
/// Reads the same way as the audit option converter: a bare string becomes the address, an object
/// supplies ip and at, and any other token is skipped.
/// </summary>
public sealed class SessionIpConverter : JsonConverter<SessionIp>
{
    public override SessionIp Read(ref Utf8JsonReader reader,
        Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return new SessionIp(reader.GetString() ?? "");

            case JsonTokenType.StartObject:
                {
                    // Parsing the whole object leaves the reader on its closing brace, as the
                    // serializer expects after Read.
                    using var doc = JsonDocument.ParseValue(ref reader);
                    JsonElement root = doc.RootElement;

                    // A missing ip gives "", and a numeric one gives its raw text through
                    // ToString.
                    string ip = root.TryGetProperty("ip", out var v) ? v.ToString() : "";
                    // at is kept only when it is a string; null or numbers leave it null.
                    string? at = root.TryGetProperty("at", out var t) && t.ValueKind == JsonValueKind.String
                        ? t.GetString() : null;
                    return new SessionIp(ip, at);
                }

            default:
                reader.Skip();
                // Unsupported tokens still produce an instance, just with an empty Ip.
                return new SessionIp("");
        }
    }

    /// <summary>
    /// Always writes the object form and omits at when null, so a plain string address read in is
    /// written back as {"ip": ...}.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, SessionIp value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("ip", value.Ip);
        if (value.At is not null) writer.WriteString("at", value.At);
        writer.WriteEndObject();
    }
}

/// <summary>The browser/location snapshot stored with a session.</summary>
public sealed class SessionClientInfo
{
    public string? Timezone { get; set; }
    public string? Languages { get; set; }
    public string? Language { get; set; }
    public string? Platform { get; set; }
    public string? Version { get; set; }
    public string? Screen { get; set; }
    public string? Page { get; set; }
}

public sealed class AuthSessionDetail : AuthSession
{
    /// <summary>
    /// These two strings are separate from the IpAddresses list; nothing here keeps them in step.
    /// </summary>
    public string? FirstIp { get; set; }
    public string? LastIp { get; set; }

    /// <summary>Every address used under the session, optionally with when it was seen.</summary>
    public List<SessionIp>? IpAddresses { get; set; }

    public string? UserAgent { get; set; }
    public string? DeviceKey { get; set; }
    public SessionClientInfo? Client { get; set; }

    /// <summary>Audit events tied to the session.</summary>
    public List<AuditEntry>? Activity { get; set; }
}

public sealed class SessionStats
{
    /// <summary>
    /// Plain counters that stay 0 when a field is absent from the payload.
    /// </summary>
    public int OnlineUsers { get; set; }
    public int SignedInUsers { get; set; }
    public int OpenSessions { get; set; }
    public int Devices { get; set; }
    public int SignInsToday { get; set; }
    public int IpsToday { get; set; }
}

/// <summary>One member as seen on the sessions screen, with their latest session rolled up.</summary>
public sealed class SessionPerson
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public string? Phone { get; set; }
    public string? Role { get; set; }

    public string? Presence { get; set; }

    /// <summary>
    /// Both counts default to 0 when missing, which looks the same as a real zero.
    /// </summary>
    public int OpenSessions { get; set; }
    public int SessionsCount { get; set; }
    public string? LastActiveAt { get; set; }
    /// <summary>
    /// Reuses the base AuthSession shape, so none of the detail-only fields are present here.
    /// </summary>
    public AuthSession? LastSession { get; set; }
}
