using System.Text.Json;
using ElmeRo.Core.Api;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Demo;

/// <summary>
/// Demo security/admin data: audit log, sessions, account & gym settings.
/// </summary>
public sealed class DemoSecurityApi : ISecurityApi
{
    /// <summary>
    /// Shared causer instances reused by several audit entries, so each entry points at the same
    /// object rather than a copy.
    /// </summary>
    private static readonly AuditCauser Admin = new() { Id = 7, Name = "سامر يوسف", Role = "admin" };
    private static readonly AuditCauser Captain = new() { Id = 12, Name = "Bilal Nasser", Role = "captain" };

    /// <summary>
    /// Parses a JSON literal and clones the root so the element stays usable without its
    /// JsonDocument; audit change values are stored this way, so a JSON null literal yields a
    /// Null-kind element, not a C# null.
    /// </summary>
    private static JsonElement J(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>
    /// Builds a new list on every call, so callers can change the result without affecting later
    /// calls. Entries run newest first with ids descending from 9812 to 9807. Created entries set
    /// only New on each change, and the two login entries carry no Changes at all.
    /// </summary>
    private static List<AuditEntry> Entries() => new()
    {
        new AuditEntry { Id = 9812, Event = "updated", LogName = "model", CreatedAt = "2026-11-15T23:59:12+03:00", Surface = "windows", IpAddress = "203.0.113.10", Causer = Admin, Subject = new AuditSubject { Type = "subscription", Id = "551", Label = "Tariq Fadel · Monthly" },
          Changes = new List<AuditChange> { new() { Field = "expair_date", Old = J("\"2026-11-30\""), New = J("\"2026-12-30\"") }, new() { Field = "price", Old = J("35000"), New = J("30000") }, new() { Field = "notes", Old = J("null"), New = J("\"discount\"") } } },
        new AuditEntry { Id = 9811, Event = "login", LogName = "auth", CreatedAt = "2026-11-15T21:04:00+03:00", Surface = "gym", IpAddress = "203.0.113.10", Causer = Captain, Subject = new AuditSubject { Type = "user", Id = "12", Label = "Bilal Nasser" } },
        new AuditEntry { Id = 9810, Event = "deleted", LogName = "model", CreatedAt = "2026-11-15T18:30:45+03:00", Surface = "gym", IpAddress = "203.0.113.4", Causer = Admin, Subject = new AuditSubject { Type = "player", Id = "880", Label = "Hadi Salem" } },
        new AuditEntry { Id = 9809, Event = "password_changed", LogName = "security", CreatedAt = "2026-11-14T10:12:00+03:00", Surface = "windows", IpAddress = "203.0.113.10", Causer = Admin, Subject = new AuditSubject { Type = "user", Id = "7", Label = "سامر يوسف" },
          Changes = new List<AuditChange> { new() { Field = "password", Old = J("\"••••••\""), New = J("\"••••••\"") } } },
        new AuditEntry { Id = 9808, Event = "login_failed", LogName = "auth", CreatedAt = "2026-11-14T09:58:31+03:00", Surface = "mobile", IpAddress = "203.0.113.90", Causer = null, Subject = new AuditSubject { Type = "user", Id = "12", Label = "07700000012" } },
        new AuditEntry { Id = 9807, Event = "created", LogName = "model", CreatedAt = "2026-11-13T17:20:00+03:00", Surface = "windows", IpAddress = "203.0.113.10", Causer = Captain, Subject = new AuditSubject { Type = "player", Id = "901", Label = "Rami Adel" },
          Changes = new List<AuditChange> { new() { Field = "name", New = J("\"Rami Adel\"") }, new() { Field = "phone", New = J("\"07700000901\"") } } },
    };

    /// <summary>
    /// Returns all six entries whatever the query holds; the paging meta is fixed and does not
    /// match the six-row data count.
    /// </summary>
    public Task<V2Page<AuditEntry>> GetAuditLogAsync(V2Query query, CancellationToken ct = default)
        => Task.FromResult(new V2Page<AuditEntry> { Data = Entries(), Meta = new V2PageMeta { CurrentPage = 1, PerPage = 25, Total = 146, LastPage = 6 } });

    /// <summary>
    /// Counts are fixed and filters are not read. The event counts (71+38+22+9+4+2), subject type
    /// counts (60+50+36) and IP counts (120+20+6) each add up to Total 146. Timeline buckets use
    /// (d*37)%19+2, which keeps every count between 2 and 20; for example, d=1 gives 37%19=18, plus
    /// 2 is 20, and d=2 gives 74%19=17, plus 2 is 19.
    /// </summary>
    public Task<AuditFacets> GetAuditFacetsAsync(IReadOnlyDictionary<string, string> filters, CancellationToken ct = default)
        => Task.FromResult(new AuditFacets
        {
            Total = 146,
            Events = new Dictionary<string, int> { ["updated"] = 71, ["created"] = 38, ["login"] = 22, ["deleted"] = 9, ["login_failed"] = 4, ["password_changed"] = 2 },
            SubjectTypes = new List<AuditTypeCount> { new() { Type = "subscription", Count = 60 }, new() { Type = "player", Count = 50 }, new() { Type = "user", Count = 36 } },
            Actors = new List<AuditActorCount> { new() { Id = 7, Name = "سامر يوسف", Role = "admin", Count = 98 }, new() { Id = 12, Name = "Bilal Nasser", Role = "captain", Count = 44 } },
            Ips = new List<AuditIpCount> { new() { Ip = "203.0.113.10", Count = 120 }, new() { Ip = "203.0.113.4", Count = 20 }, new() { Ip = "203.0.113.90", Count = 6 } },
            Timeline = Enumerable.Range(1, 14).Select(d => new AuditBucket { Bucket = $"2026-11-{d:00}", Count = (d * 37) % 19 + 2 }).ToList(),
        });

    /// <summary>
    /// Lists more subject types and surfaces than appear in the entries, so filter choices can
    /// match no rows.
    /// </summary>
    public Task<AuditOptions> GetAuditOptionsAsync(CancellationToken ct = default)
        => Task.FromResult(new AuditOptions { SubjectTypes = new() { new("player"), new("subscription"), new("user"), new("debt"), new("card") }, Surfaces = new() { new("gym"), new("windows"), new("mobile"), new("legacy") } });

    public Task<AuditDetail> GetAuditEntryAsync(long id, CancellationToken ct = default)
    {
        // An unknown id falls back to the first entry (9812) rather than returning null or
        // throwing; on a miss, the list is built twice.
        var e = Entries().FirstOrDefault(x => x.Id == id) ?? Entries()[0];
        // Only the fields copied from the entry vary with id; client, method, route, request id,
        // user agent and session summary are the same for every entry.
        return Task.FromResult(new AuditDetail
        {
            Id = e.Id, Event = e.Event, LogName = e.LogName, CreatedAt = e.CreatedAt, Subject = e.Subject, Causer = e.Causer,
            IpAddress = e.IpAddress, Surface = e.Surface, Changes = e.Changes,
            Client = new AuditClient { Platform = "Windows", Version = "0.2.0", Device = "Windows 11", Page = "subscriptions" },
            Method = "PUT", Route = "subscription/{subscription}", RequestId = "9f1c2a7e-1b33-4c1e-9a1f-77c0e1b0d2aa",
            UserAgent = "ElmeRoGym/0.2.0 (Windows)",
            Session = new AuditSessionSummary { Id = 431, Surface = "windows" },
        });
    }

    /// <summary>
    /// Filters and sort are not read; the result is UTF-8 CSV with a header and one row, with
    /// newline row ends.
    /// </summary>
    public Task<byte[]> ExportAuditLogAsync(IReadOnlyDictionary<string, string> filters, string sort, CancellationToken ct = default)
        => Task.FromResult(System.Text.Encoding.UTF8.GetBytes("id,event,created_at\n9812,updated,2026-11-15 23:59:12\n"));

    /// <summary>
    /// Fixed counters that are not derived from SessionList.
    /// </summary>
    public Task<SessionStats> GetSessionStatsAsync(CancellationToken ct = default)
        => Task.FromResult(new SessionStats { OnlineUsers = 1, SignedInUsers = 2, OpenSessions = 2, Devices = 3, SignInsToday = 4, IpsToday = 2 });

    /// <summary>
    /// Order matters: GetSessionPeopleAsync reads indexes 0, 1 and 2, and GetSessionAsync falls
    /// back to index 1, so reordering or removing items changes those results or makes them throw.
    /// </summary>
    private static List<AuthSession> SessionList() => new()
    {
        new AuthSession { Id = 431, User = new SessionUserRef { Id = 7, Name = "سامر يوسف", Role = "admin" }, Surface = "windows", Status = "online", IsCurrent = true, LoginAt = "2026-11-15T08:01:00+03:00", LastActiveAt = "2026-11-15T23:58:00+03:00", Ip = "203.0.113.10", DeviceType = "desktop", Os = "Windows", OsVersion = "11", AppVersion = "0.2.0" },
        new AuthSession { Id = 429, User = new SessionUserRef { Id = 12, Name = "Bilal Nasser", Role = "captain" }, Surface = "gym", Status = "open", LoginAt = "2026-11-15T21:04:00+03:00", LastActiveAt = "2026-11-15T22:40:00+03:00", Ip = "203.0.113.4", DeviceType = "desktop", Browser = "Chrome", BrowserVersion = "142", Os = "macOS", OsVersion = "15" },
        new AuthSession { Id = 402, User = new SessionUserRef { Id = 12, Name = "Bilal Nasser", Role = "captain" }, Surface = "mobile", Status = "ended", LoginAt = "2026-11-10T10:00:00+03:00", LastActiveAt = "2026-11-12T19:00:00+03:00", EndedAt = "2026-11-12T19:00:00+03:00", EndReason = "logout", Ip = "203.0.113.90", DeviceType = "mobile", Os = "Android", OsVersion = "15", Device = "Samsung SM-S918B" },
    };

    /// <summary>
    /// The three people are fixed; each takes LastActiveAt and LastSession from the session list by
    /// position rather than by matching user id.
    /// </summary>
    public Task<V2Page<SessionPerson>> GetSessionPeopleAsync(V2Query query, CancellationToken ct = default)
    {
        var sessions = SessionList();
        return Task.FromResult(new V2Page<SessionPerson>
        {
            Data = new List<SessionPerson>
            {
                new() { Id = 7, Name = "سامر يوسف", Phone = "07700000000", Role = "admin", Presence = "online", OpenSessions = 1, SessionsCount = 5, LastActiveAt = sessions[0].LastActiveAt, LastSession = sessions[0] },
                new() { Id = 12, Name = "Bilal Nasser", Phone = "07700000012", Role = "captain", Presence = "signed_in", OpenSessions = 1, SessionsCount = 9, LastActiveAt = sessions[1].LastActiveAt, LastSession = sessions[1] },
                new() { Id = 15, Name = "Lina Faris", Phone = "07800000015", Role = "captain", Presence = "signed_out", OpenSessions = 0, SessionsCount = 2, LastActiveAt = "2026-11-01T12:00:00+03:00", LastSession = sessions[2] },
            },
            Meta = new V2PageMeta { Total = 3 },
        });
    }

    /// <summary>
    /// Returns the whole session list; the query is not read and the Total of 3 matches the list
    /// length.
    /// </summary>
    public Task<V2Page<AuthSession>> GetSessionsAsync(V2Query query, CancellationToken ct = default)
        => Task.FromResult(new V2Page<AuthSession> { Data = SessionList(), Meta = new V2PageMeta { Total = 3 } });

    public Task<AuthSessionDetail> GetSessionAsync(long id, CancellationToken ct = default)
    {
        // An unknown id falls back to the second session (id 429).
        var s = SessionList().FirstOrDefault(x => x.Id == id) ?? SessionList()[1];
        // Session fields are copied from the match; the device key, client info, user agent and
        // expiry are fixed for every id.
        return Task.FromResult(new AuthSessionDetail
        {
            Id = s.Id, User = s.User, Surface = s.Surface, Status = s.Status, IsCurrent = s.IsCurrent, LoginAt = s.LoginAt, LastActiveAt = s.LastActiveAt, Ip = s.Ip,
            DeviceType = s.DeviceType, Device = s.Device, Os = s.Os, OsVersion = s.OsVersion, Browser = s.Browser, BrowserVersion = s.BrowserVersion, AppVersion = s.AppVersion,
            EndedAt = s.EndedAt, EndReason = s.EndReason,
            Source = "login", ExpiresAt = "2026-12-15T08:01:00+03:00", FirstIp = s.Ip, LastIp = s.Ip,
            Client = new SessionClientInfo { Timezone = "Asia/Baghdad", Languages = "ar,en", Screen = "1920x1080@1", Platform = "macOS" },
            LastPage = "players", DeviceKey = "c0ffee00-1234-4abc-9def-000000000431", UserAgent = "Mozilla/5.0 (Macintosh; Intel Mac OS X 15_0) Chrome/142.0",
            IpAddresses = new List<SessionIp> { new(s.Ip ?? "", s.LoginAt) },
            Activity = Entries().Take(3).ToList(),
        });
    }

    /// <summary>
    /// Revoke calls finish at once; the session list is rebuilt each time, so revoked sessions
    /// still appear.
    /// </summary>
    public Task RevokeSessionAsync(long id, CancellationToken ct = default) => Task.CompletedTask;
    public Task RevokeUserSessionsAsync(long userId, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Keeps sessions whose user id is 7 (only 431; the null-conditional skips sessions with no
    /// user) and appends an extra session 420, giving two results.
    /// </summary>
    public Task<IReadOnlyList<AuthSession>> GetMySessionsAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<AuthSession>>(SessionList().Where(s => s.User?.Id == 7).Concat(new[]
        {
            new AuthSession { Id = 420, User = new SessionUserRef { Id = 7, Name = "سامر يوسف", Role = "admin" }, Surface = "gym", Status = "open", LoginAt = "2026-11-14T09:00:00+03:00", LastActiveAt = "2026-11-15T13:10:00+03:00", Ip = "203.0.113.10", DeviceType = "desktop", Browser = "Edge", BrowserVersion = "142", Os = "Windows", OsVersion = "11" },
        }).ToList());
    /// <summary>
    /// Accepts and discards the id; the next GetMySessionsAsync call returns the same two sessions.
    /// </summary>
    public Task RevokeMySessionAsync(long id, CancellationToken ct = default) => Task.CompletedTask;
    public Task RevokeOtherSessionsAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// The v2 flag fills Gender, Lat and Long; without it they stay null, so legacy callers see a
    /// profile without those fields.
    /// </summary>
    private static GymProfile Gym(bool v2) => new()
    {
        Id = 1, Uuid = "00000000-0000-4000-8000-000000000001", Name = "نادي المثال", CityId = 1,
        City = new CityRef { Id = 1, Name = "بغداد" }, Gender = v2 ? "mixed" : null, Lat = v2 ? "33.300000" : null, Long = v2 ? "44.400000" : null,
    };

    /// <summary>
    /// Legacy reads ignore gymId and always return the profile built without v2 fields.
    /// </summary>
    public Task<GymProfile> GetLegacyGymAsync(int gymId, CancellationToken ct = default) => Task.FromResult(Gym(false));
    public Task UpdateLegacyGymAsync(int gymId, LegacyGymUpdate update, CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// The v2 flag is not read; both forms return the same three cities, and city 1 matches the one
    /// in the gym profile.
    /// </summary>
    public Task<IReadOnlyList<CityRef>> GetCitiesAsync(bool v2, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<CityRef>>(new CityRef[] { new() { Id = 1, Name = "بغداد" }, new() { Id = 2, Name = "البصرة" }, new() { Id = 3, Name = "أربيل" } });
    /// <summary>
    /// Uses the v2 profile, so Gender, Lat and Long are set here, unlike the legacy read.
    /// </summary>
    public Task<GymProfile> GetMyGymAsync(CancellationToken ct = default) => Task.FromResult(Gym(true));
    public Task UpdateMyGymAsync(MyGymUpdate update, CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// Returns a new contact object on each call; changes made by UpdateGymContactAsync are not
    /// kept and do not show here.
    /// </summary>
    public Task<GymContact> GetGymContactAsync(CancellationToken ct = default)
        => Task.FromResult(new GymContact { Phone = "07700000000", Address = new GymAddress { Ar = "بغداد، شارع المثال 1", En = "Example Street 1, Baghdad" } });
    /// <summary>
    /// The update methods below accept their arguments and return a finished task without storing
    /// anything.
    /// </summary>
    public Task UpdateGymContactAsync(GymContact contact, CancellationToken ct = default) => Task.CompletedTask;
    public Task UpdateLegacyProfileAsync(ProfileUpdate update, CancellationToken ct = default) => Task.CompletedTask;
    public Task UpdateMyProfileAsync(string name, string phone, FileUpload? image = null, CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// No checks run, so a wrong current password or a mismatched confirmation still succeeds.
    /// </summary>
    public Task ChangeMyPasswordAsync(string currentPassword, string password, string confirmation, CancellationToken ct = default) => Task.CompletedTask;
    public Task LogoutTokenAsync(string token, CancellationToken ct = default) => Task.CompletedTask;
}
