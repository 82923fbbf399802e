/*
 * Holds the audit view's stateless logic: fixed filter presets, masking of sensitive field names
 * and values, display formatting of JSON values, before/after diffs, event colour accents,
 * comma-separated filter toggling, chip overflow counts and timeline bar geometry. DiffOf compares
 * values through Raw, so equality means identical JSON text. ToggleCsv and CsvHas split with the
 * same options, so a value added by one is always found by the other. TimelineBars decides between
 * hourly and daily labels from the text Formatting.BaghdadTime.DateTimeText returns.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ElmeRo.Core.Models;
using ElmeRo.Core.ViewModels.Security;

namespace ElmeRo.Core.Security;

/// <summary>A saved query, applied wholesale: the only mutation path for filters.</summary>
public sealed record AuditPreset(string Key, IReadOnlyDictionary<string, string> Filters);

/// <summary>The pure half of the audit view: presets, masking, diffs, CSV.</summary>
public static partial class AuditMath
{
    /// <summary>The preset row for a date.</summary>
    public static IReadOnlyList<AuditPreset> Presets(string today) =>
    [
        new("all", new Dictionary<string, string>()),
        new("today", new Dictionary<string, string> { ["from"] = today }),
        new("deletions", new Dictionary<string, string> { ["event"] = "deleted" }),
        new("signIns", new Dictionary<string, string> { ["event"] = "login,login_failed" }),
        new("security", new Dictionary<string, string> { ["log_name"] = "security" }),
        new("passwords", new Dictionary<string, string> { ["field"] = "password" }),
    ];

    public static readonly IReadOnlyList<string> MainEvents = ["created", "updated", "deleted", "restored", "login", "logout", "login_failed"];
    public static readonly IReadOnlyList<string> Surfaces = ["admin", "gym", "windows", "mobile", "legacy", "system"];

    // Client-side masking of sensitive field names.
    [GeneratedRegex("password|token|secret|jwt|(^|_)pin($|_)|include_player_ids", RegexOptions.IgnoreCase)]
    private static partial Regex Sensitive();

    /// <summary>
    /// Any string value exactly equal to this counts as masked in IsMasked, whatever the field is
    /// called.
    /// </summary>
    public const string Mask = "••••••";

    public static bool IsSensitiveField(string field) => Sensitive().IsMatch(field);

    /// <summary>
    /// A field is masked if its name matches, such as "api_token" or "pin_code"; "spinner" does not
    /// match because "pin" there is not bounded by the start, the end or an underscore.
    /// </summary>
    public static bool IsMasked(string field, JsonElement? value)
        => IsSensitiveField(field)
        || (value is { ValueKind: JsonValueKind.String } v && v.GetString() == Mask);

    /// <summary>
    /// Missing values, JSON null and empty strings all show as "—". Numbers, objects and arrays
    /// keep their raw JSON text, so 1.50 displays as "1.50".
    /// </summary>
    public static string FormatValue(JsonElement? value) => value.HasValue ? value.Value.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => "—",
        JsonValueKind.String => string.IsNullOrEmpty(value.Value.GetString()) ? "—" : value.Value.GetString()!,
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Number => value.Value.GetRawText(),
        _ => value.Value.GetRawText(),
    } : "—";

    /// <summary>Prefers server-computed changes, falls back to old/new diff with updated_at omitted.</summary>
    public static IReadOnlyList<AuditChange> DiffOf(AuditDetail entry)
    {
        if (entry is null) return [];
        // A non-empty server list is returned as is; a null or empty list falls through to the
        // local diff.
        if (entry.Changes is { Count: > 0 } c) return c;
        var oldMap = entry.Properties?.Old ?? new Dictionary<string, JsonElement>();
        var newMap = entry.Properties?.Attributes ?? new Dictionary<string, JsonElement>();
        // Keys from the new attributes come first, then keys found only in the old map. Duplicates
        // are dropped and updated_at is never reported.
        IEnumerable<string> keys = newMap.Keys.Concat(oldMap.Keys).Distinct().Where(f => f != "updated_at");
        var changes = new List<AuditChange>();
        foreach (var field in keys)
        {
            bool hasOld = oldMap.TryGetValue(field, out var o), hasNew = newMap.TryGetValue(field, out var n);
            if (Raw(hasOld ? o : null) != Raw(hasNew ? n : null))
                changes.Add(new AuditChange { Field = field, Old = hasOld ? o : null, New = hasNew ? n : null });
        }
        return changes;
    }

    private static string Raw(JsonElement? e) => e?.GetRawText() ?? "<none>";

    /// <summary>Status accent for an event pill.</summary>
    public static string EventAccent(string ev) => ev switch
    {
        "created" or "login" or "payment_recorded" or "invoice_issued" or "gym_unsuspended" => "Accent.Green",
        "restored" => "Accent.Brand",
        "updated" or "role_changed" or "role_permissions_changed" => "Accent.Blue",
        "deleted" or "invoice_voided" or "payment_voided" or "session_revoked" or "login_failed" or "force_deleted" or "gym_suspended" => "Accent.Red",
        "password_changed" or "password_reset_by_staff" or "export" => "Accent.Grape",
        _ => "Accent.Gray",
    };

    /// <summary>Toggles one value in a comma-separated filter.</summary>
    public static string ToggleCsv(string csv, string value)
    {
        var parts = (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // Only the first occurrence is removed, so toggling "login" in "login,login" leaves
        // "login". Entries are trimmed on the way through, so toggling "export" in "login, logout"
        // gives "login,logout,export".
        if (!parts.Remove(value)) parts.Add(value);
        return string.Join(",", parts);
    }

    /// <summary>
    /// The match is exact and case-sensitive after trimming. A null csv has no values.
    /// </summary>
    public static bool CsvHas(string csv, string value) => (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(value);

    public static string ExportFileName(string day) => "audit-log-" + day + ".csv";

    /// <summary>Changed-field names for the 2-chip + overflow rule.</summary>
    public static (IReadOnlyList<string> Shown, int More) ChangedFields(AuditEntry entry, int show = 2)
    {
        var f = (entry.Changes ?? []).Select(c => c.Field).Where(s => !string.IsNullOrEmpty(s)).ToList();
        // Empty field names are dropped before counting. With five fields and show 2, two names
        // are shown and More is 3. More never goes below 0.
        return (f.Take(show).ToList(), Math.Max(0, f.Count - show));
    }

    /// <summary>Bar geometry for the caller-local activity timeline.</summary>
    public static IReadOnlyList<TimelineBar> TimelineBars(IReadOnlyList<AuditBucket> timeline)
    {
        var rows = (timeline ?? []).Select(b => (b, Text: Formatting.BaghdadTime.DateTimeText(b.Bucket))).ToList();
        // The labels are hourly if any formatted bucket does not end in " 00:00". If every bucket
        // falls at midnight, the labels are daily.
        bool hourly = rows.Any(r => r.Text != "—" && !r.Text.EndsWith(" 00:00", StringComparison.Ordinal));
        int max = rows.Count == 0 ? 0 : rows.Max(r => r.b.Count);
        // The height is the count divided by the largest count, so counts 2 and 4 give 0.5 and
        // 1.0. When every count is zero, or there are no rows, the height is 0, which avoids
        // dividing by zero. Unformatted buckets keep their raw Bucket text as the label.
        return rows.Select(r => new TimelineBar(
            r.b.Bucket,
            r.b.Count,
            max == 0 ? 0 : (double)r.b.Count / max,
            r.Text == "—" ? r.b.Bucket : (hourly ? r.Text[5..] : r.Text[5..10])
        )).ToList();
    }
}
