using CommunityToolkit.Mvvm.ComponentModel;
using ElmeRo.Core.Formatting;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Security;

namespace ElmeRo.Core.ViewModels.Security;

/// <summary>
/// A single audit entry shaped for the logs table — every value is already
/// translated and formatted so the view binds and nothing else.
/// </summary>
public sealed record AuditRowViewModel(
    ElmeRo.Core.Models.AuditEntry Entry,
    string Time,
    string Date,
    string EventLabel,
    string EventAccent,
    string ActorName,
    string ActorRole,
    string SubjectLabel,
    string SubjectType,
    string ChangedFields,
    string SurfaceLabel,
    string Ip);

/// <summary>One row of the change diff, with its masking already decided.</summary>
public sealed record ChangeRow(string Field, string Before, string After, bool IsMasked);

/// <summary>
/// Details panel. Old and new values are diffed here, and masking is applied
/// here too, so a secret value is never shown in the change list.
/// </summary>
public sealed class AuditDetailViewModel : ObservableObject
{
    public AuditDetailViewModel(AuditDetail entry, ILocalizer loc)
    {
        Entry = entry;
        Title = $"{AuditLabels.Event(entry.Event, loc)} · #{entry.Id}";

        Summary = new[]
        {
            new InfoRow(loc["Audit_ColTime"],
                BaghdadTime.DateTimeText(entry.CreatedAt), IsLtr: true),
            new InfoRow(loc["Audit_ColActor"], AuditLabels.Actor(entry.Causer, loc)),
            new InfoRow(loc["Audit_ColSubject"], AuditLabels.Subject(entry.Subject, loc)),
            new InfoRow(loc["Audit_ColSurface"], AuditLabels.Surface(entry.Surface, loc)),
            new InfoRow(loc["Audit_ColIp"], entry.IpAddress ?? loc["Dash"], IsLtr: true),
        };

        Changes = AuditMath.DiffOf(entry)
            .Select(c =>
            {
                // A row is masked when either side is secret, so a secret being set or cleared
                // still hides the other value rather than revealing one half of the change.
                bool masked = AuditMath.IsMasked(c.Field, c.Old)
                    || AuditMath.IsMasked(c.Field, c.New);

                // Masked rows carry a fixed placeholder for both sides, so neither the value nor
                // its length reaches the view.
                return masked
                    ? new ChangeRow(c.Field, "••••••", "••••••", true)
                    : new ChangeRow(
                        c.Field,
                        AuditMath.FormatValue(c.Old),
                        AuditMath.FormatValue(c.New),
                        false);
            })
            .ToList();

        // Client context gathered into one block rather than scattered rows.
        var client = new List<InfoRow>();
        void AddClient(string key, string? value, bool ltr = true)
        {
            // Only non-blank values add a row, so an entry with no client data leaves Client empty
            // and HasClient false.
            if (!string.IsNullOrWhiteSpace(value))
                client.Add(new InfoRow(loc[key], value, ltr));
        }

        AddClient("Audit_ClientPlatform", entry.Client?.Platform);
        AddClient("Audit_ClientVersion", entry.Client?.Version);
        AddClient("Audit_ClientDevice", entry.Client?.Device);
        AddClient("Audit_ClientPage", entry.Client?.Page);
        // Method and route are joined with empty parts dropped, e.g. "GET /users" or just
        // "/users"; when both are missing the join is empty and AddClient skips the row.
        AddClient("Audit_ClientRoute", string.Join(" ",
            new[] { entry.Method, entry.Route }.Where(s => !string.IsNullOrEmpty(s))));
        AddClient("Audit_ClientRequestId", entry.RequestId);
        AddClient("Audit_ClientUserAgent", entry.UserAgent);
        // The log name is translated text, so unlike the raw technical values it is not forced
        // left-to-right.
        AddClient("Audit_ClientLogName",
            entry.LogName is null ? null : AuditLabels.Of(loc, "Audit_Log", entry.LogName),
            ltr: false);

        Client = client;
        // Only a positive session id counts; null or zero leaves SessionId null and
        // OpenSessionText empty.
        SessionId = entry.Session?.Id is > 0 ? entry.Session.Id : null;
        OpenSessionText = SessionId is { } sid
            ? loc.Format("Audit_OpenSession", sid)
            : "";
    }

    public AuditDetail Entry { get; }

    public string Title { get; }

    public IReadOnlyList<InfoRow> Summary { get; }

    public IReadOnlyList<ChangeRow> Changes { get; }

    public bool HasChanges => Changes.Count > 0;

    public IReadOnlyList<InfoRow> Client { get; }

    public bool HasClient => Client.Count > 0;

    public long? SessionId { get; }

    public string OpenSessionText { get; }
}

/// <summary>Translated display text for the audit log's closed sets.</summary>
public static class AuditLabels
{
    /// <summary>
    /// Looks up the key <c>prefix_value</c> (e.g. <c>Audit_Event_created</c>) and
    /// falls back to the value itself, so an event the backend learns before the
    /// app ships still shows *something* rather than a bare dash.
    /// </summary>
    public static string Of(ILocalizer loc, string prefix, string value)
    {
        // Blank or whitespace values show a dash instead of looking up a key like "Audit_Event_".
        if (string.IsNullOrWhiteSpace(value)) return loc["Dash"];

        string key = prefix + "_" + value;
        string text = loc[key];
        // The localizer is taken to return the key itself when no translation exists; that case
        // falls back to the raw value, so an unknown event shows as its own name.
        return text != key ? text : value;
    }

    public static string Event(string ev, ILocalizer loc)
        => Of(loc, "Audit_Event", ev);

    public static string Surface(string? s, ILocalizer loc)
        => Of(loc, "Surface", s);

    /// <summary>
    /// An empty role yields an empty string rather than the dash that Of would give, so a missing
    /// role shows nothing.
    /// </summary>
    public static string Role(string? r, ILocalizer loc)
        => string.IsNullOrEmpty(r) ? "" : Of(loc, "Role", r);

    public static string Actor(AuditCauser? c, ILocalizer loc)
    {
        if (c is null) return loc["Audit_System"];
        // A causer with no name falls back to its id, e.g. "#42", and deleted actors get a
        // translated suffix.
        string name = c.Name ?? $"#{c.Id}";
        return name + (c.Deleted ? " (" + loc["Audit_Deleted"] + ")" : "");
    }

    public static string SubjectType(string type, ILocalizer loc)
        => Of(loc, "Audit_Subject", type);

    public static string Subject(AuditSubject? s, ILocalizer loc)
    {
        if (s is null) return loc["Dash"];
        string label = string.IsNullOrWhiteSpace(s.Label)
            ? (s.Id is null ? "" : "#" + s.Id)
            : s.Label!;
        string type = SubjectType(s.Type, loc);
        return string.IsNullOrEmpty(label) ? type : $"{label} · {type}";
    }
}
