/*
 * Turns one session detail record into display-ready text, all computed once in the constructor
 * from the session, a localizer and a caller-supplied "now". It produces header facts (person,
 * role, status, whether the session can be ended), a list of labeled field rows, an IP history
 * list and an activity list. Status and enum-like values are localized through AuditLabels, and
 * times are formatted through BaghdadTime.
 */
using ElmeRo.Core.Formatting;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Security;

namespace ElmeRo.Core.ViewModels.Security;

/// <summary>
/// One session: the device facts its owner's app reported, the IP history, and the session's
/// own audit trail.
/// </summary>
public sealed class SessionDetailViewModel
{
    public SessionDetailViewModel(AuthSessionDetail s, ILocalizer loc, DateTimeOffset now)
    {
        Session = s;
        // When User is null this yields just "#", since the interpolated id is also null.
        PersonName = s.User?.Name ?? $"#{s.User?.Id}";
        RoleLabel = AuditLabels.Role(s.User?.Role, loc);
        IsOnline = s.Status == "online";
        StatusLabel = AuditLabels.Of(loc, "SessionStatus", s.Status);
        StatusAccent = SessionMath.StatusAccent(s.Status);
        IsCurrent = s.IsCurrent;
        // Only a session that SessionMath reports as open and that is not the viewer's own current
        // session may be ended.
        CanEnd = SessionMath.IsOpen(s) && !s.IsCurrent;
        Title = loc.Format("Sessions_DetailTitleId", s.Id);

        var rows = new List<InfoRow>();

        // Skips null, whitespace or "—" values, so absent facts produce no row. The ltr flag
        // defaults to true for raw machine text and is passed false for localized labels.
        void Add(string key, string? value, bool ltr = true)
        {
            if (!string.IsNullOrWhiteSpace(value) && value != "—")
            {
                rows.Add(new InfoRow(loc[key], value, ltr));
            }
        }

        Add("Sessions_FieldDevice",        SessionMath.DeviceSummary(s));
        Add("Sessions_FieldDeviceType",    s.DeviceType is null ? null : AuditLabels.Of(loc, "DeviceType", s.DeviceType), ltr: false);
        Add("Sessions_FieldSurface",       s.Surface is null ? null : AuditLabels.Surface(s.Surface, loc), ltr: false);
        Add("Sessions_FieldAppVersion",    s.AppVersion);
        Add("Sessions_FieldPlatform",      s.Client?.Platform);
        Add("Sessions_FieldScreen",        s.Client?.Screen);
        Add("Sessions_FieldTimezone",      s.Client?.Timezone);
        // Prefers the Languages list and falls back to the single Language value.
        Add("Sessions_FieldLanguages",     s.Client?.Languages ?? s.Client?.Language);
        Add("Sessions_FieldDeviceKey",     s.DeviceKey);
        Add("Sessions_FieldLastPage",      s.LastPage ?? s.Client?.Page);
        Add("Sessions_FieldFirstIp",       s.FirstIp);
        // Falls back to Ip when LastIp is null.
        Add("Sessions_FieldLastIp",        s.LastIp ?? s.Ip);
        Add("Sessions_FieldLoginAt",       BaghdadTime.DateTimeText(s.LoginAt));
        // The relative part is computed against the constructor's now, so it stays fixed for the
        // lifetime of this object.
        Add("Sessions_FieldLastActiveAt",
            s.LastActiveAt is null ? null : $"{BaghdadTime.DateTimeText(s.LastActiveAt)} ({BaghdadTime.Relative(s.LastActiveAt, loc, now)})", ltr: false);
        Add("Sessions_FieldExpiresAt",     BaghdadTime.DateTimeText(s.ExpiresAt));
        Add("Sessions_FieldEndedAt",       BaghdadTime.DateTimeText(s.EndedAt));
        Add("Sessions_FieldEndReason",     s.EndReason is null ? null : AuditLabels.Of(loc, "EndReason", s.EndReason), ltr: false);
        Add("Sessions_FieldEndedBy",       s.EndedBy?.Name, ltr: false);
        Add("Sessions_FieldSource",        s.Source is null ? null : AuditLabels.Of(loc, "SessionSource", s.Source), ltr: false);
        Add("Sessions_FieldUserAgent",     s.UserAgent);
        Fields = rows;

        // Entries with a null or empty Ip are dropped, while a missing At keeps the row with an
        // empty value.
        IpHistory = (s.IpAddresses ?? [])
            .Where(i => !string.IsNullOrEmpty(i.Ip))
            .Select(i => new InfoRow(i.Ip, i.At is null ? "" : BaghdadTime.DateTimeText(i.At), IsLtr: true))
            .ToList();

        // Every audit entry becomes one row with no filtering, labeled "event · subject".
        Activity = (s.Activity ?? [])
            .Select((AuditEntry e) => new InfoRow(
                $"{AuditLabels.Event(e.Event, loc)} · {AuditLabels.Subject(e.Subject, loc)}",
                BaghdadTime.DateTimeText(e.CreatedAt), IsLtr: false))
            .ToList();
    }

    public AuthSessionDetail Session { get; }
    public string Title { get; }
    public string PersonName { get; }
    public string RoleLabel { get; }
    public bool IsOnline { get; }
    public string StatusLabel { get; }
    public string StatusAccent { get; }
    public bool IsCurrent { get; }
    public bool CanEnd { get; }
    public IReadOnlyList<InfoRow> Fields { get; }
    public IReadOnlyList<InfoRow> IpHistory { get; }
    public bool HasIpHistory => IpHistory.Count > 0;
    public IReadOnlyList<InfoRow> Activity { get; }
    public bool HasActivity => Activity.Count > 0;
}
