using System.Globalization;

namespace ElmeRo.Core.Content;

/// <summary>
/// Rules of the notifications screen: the audience (players / everyone / expiring /
/// unsubscribed / renewed), scheduling a send for later, the campaign's lifecycle —
/// mirrors the website form, which rejects <c>scheduled_at</c> in the past. Pure:
/// validation that needs the clock takes it as a <see cref="TimeProvider"/>.
/// </summary>
public static class NotificationRules
{
    public const int TitleMax = 100;
    public const int MessageMax = 500;
    public const int MaxPlayers = 200;
    public const int ExpiringDaysDefault = 7;
    public const int ExpiringDaysMax = 60;

    public static readonly TimeSpan MinScheduleLead = TimeSpan.FromMinutes(1);
    /// <summary>Gym time: UTC+3, fixed, no daylight saving — like the website.</summary>
    public static readonly TimeSpan BaghdadOffset = TimeSpan.FromHours(3);

    /// <summary>
    /// A picked (unspecified) time is Baghdad time, so it goes out with the offset — the
    /// API reads a zone-less time as UTC and would fire the campaign three hours late.
    /// </summary>
    public static string ToBaghdadIso(DateTime picked) =>
        picked.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "+03:00";

    /// <summary>The clock in gym time.</summary>
    public static DateTime BaghdadNow(TimeProvider clock) =>
        clock.GetUtcNow().ToOffset(BaghdadOffset).DateTime;

    /// <summary>
    /// Length counts after trimming, so a title of only spaces is treated as empty, and surrounding
    /// spaces don't count toward the 100 limit.
    /// </summary>
    public static string? ValidateTitle(string v) =>
        v.Trim().Length == 0 ? "Notify_ErrTitleRequired" :
        v.Trim().Length > TitleMax ? "Notify_ErrMax" : null;

    public static string? ValidateMessage(string v) =>
        v.Trim().Length == 0 ? "Notify_ErrMessageRequired" :
        v.Trim().Length > MessageMax ? "Notify_ErrMax" : null;

    /// <summary>
    /// A count of 0 is the "none picked" case; a negative count passes this check.
    /// </summary>
    public static string? ValidatePlayers(int count) =>
        count == 0 ? "Notify_ErrPlayersRequired" :
        count > MaxPlayers ? "Notify_ErrPlayersMax" : null;

    public static string? ValidateDays(string text)
    {
        // NumberStyles.None rejects signs, spaces and decimals, so '-5' and '7.0' fail here rather
        // than reaching the range check.
        var ok = int.TryParse(ContentText.ToAsciiDigits(text).Trim(), NumberStyles.None,
            CultureInfo.InvariantCulture, out var days);
        return !ok || days < 1 || days > ExpiringDaysMax ? "Notify_ErrDays" : null;
    }

    /// <summary>
    /// The picked time is read as Baghdad wall time whatever its Kind, then compared in absolute
    /// time, so the clock's zone never matters. It must be at least one minute ahead: 14:00:30
    /// picked at 14:00 gym time fails.
    /// </summary>
    public static string? ValidateSchedule(DateTime? picked, TimeProvider clock) =>
        picked is null ? "Notify_ErrScheduleRequired"
        : new DateTimeOffset(DateTime.SpecifyKind(picked.Value, DateTimeKind.Unspecified), BaghdadOffset)
          < clock.GetUtcNow() + MinScheduleLead ? "Notify_ErrScheduleFuture"
        : null;

    /// <summary>Drops the players and days for an audience that doesn't use them.</summary>
    public static Audience ToAudience(string type, IEnumerable<int> playerIds, int days) => type switch
    {
        "players" => new Audience { Type = type, PlayerIds = playerIds.ToList() },
        "expiring" => new Audience { Type = type, Days = days },
        _ => new Audience { Type = type },
    };

    /// <summary>
    /// Title and body are trimmed here just as validation trimmed them, so the stored text fits the
    /// limits that were checked.
    /// </summary>
    public static CampaignInput ToCampaign(string title, string message, Audience audience, DateTime? scheduledAt) =>
        new() { Title = title.Trim(), Body = message.Trim(), Audience = audience, ScheduledAt = scheduledAt is null ? null : ToBaghdadIso(scheduledAt.Value) };

    /// <summary>
    /// Any unknown status falls back to gray instead of throwing.
    /// </summary>
    public static string StatusAccent(string status) => status switch
    {
        "scheduled" => "Accent.Indigo",
        "sending"   => "Accent.Yellow",
        "sent"      => "Accent.Green",
        "failed"    => "Accent.Red",
        _           => "Accent.Gray",
    };

    /// <summary>
    /// Only a campaign that has not started sending can be cancelled; "sending" cannot.
    /// </summary>
    public static bool CanCancel(Campaign c) => c.Status == "scheduled";

    /// <summary>The time worth showing — when it went out, or failing that when it is to, or when it was made.</summary>
    public static string When(Campaign c) => ContentText.DateTimeText(c.SentAt ?? c.ScheduledAt ?? c.CreatedAt);
}
