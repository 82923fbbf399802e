/*
 * Plain data classes that the statistics endpoints' JSON is mapped onto: an overview with current
 * players, subscriptions and revenue blocks plus optional previous-period blocks, per-bucket chart
 * points, and table rows for cards, debtors, expiring subscriptions and staff. Envelope<T> unwraps
 * the shared `data` wrapper around each payload. The previous-period classes use nullable counts
 * and amounts so a missing figure stays null; StatsDates.DeltaPct then returns null for that delta
 * instead of comparing against zero.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElmeRo.Core.Statistics;

public sealed class PlayersBlock
{
    public int Total { get; set; }
    public int Active { get; set; }
    public int Expired { get; set; }
    public int NeverSubscribed { get; set; }
    public int New { get; set; }

    /// <summary>
    /// Pins the JSON key to expiring_7d no matter how the other property names are mapped.
    /// </summary>
    [JsonPropertyName("expiring_7d")]
    public int Expiring7d { get; set; }
}

public sealed class SubscriptionsBlock
{
    public int New { get; set; }
    public int Renewals { get; set; }
    public int Active { get; set; }
}

public sealed class RevenueBlock
{
    public decimal Subscriptions { get; set; }
    public decimal Sales { get; set; }
    public decimal Purchases { get; set; }
    public decimal Courses { get; set; }
    public decimal Net { get; set; }
    public decimal? Collected { get; set; }
    public decimal DebtsOutstanding { get; set; }
}

public sealed class PreviousPlayers
{
    public int? New { get; set; }
    public int? Total { get; set; }
    public int? Active { get; set; }
}

public sealed class PreviousSubscriptions
{
    public int? New { get; set; }
    public int? Renewals { get; set; }
}

public sealed class PreviousRevenue
{
    public decimal? Subscriptions { get; set; }
    public decimal? Sales { get; set; }
    public decimal? Purchases { get; set; }
    public decimal? Courses { get; set; }
    public decimal? Net { get; set; }
    public decimal? Collected { get; set; }
}

public sealed class PreviousBlocks
{
    /// <summary>
    /// `null!` only silences the nullable warning, so a previous block read without players or
    /// revenue leaves these null despite their non-nullable types.
    /// </summary>
    public PreviousPlayers Players { get; set; } = null!;
    public PreviousSubscriptions? Subscriptions { get; set; }
    public PreviousRevenue Revenue { get; set; } = null!;
}

public sealed class StatsOverview
{
    public PlayersBlock Players { get; set; } = new();
    public SubscriptionsBlock Subscriptions { get; set; } = new();
    /// <summary>
    /// Unlike Players and Subscriptions, Revenue gets no default instance, so it stays null until
    /// it is assigned or read from JSON.
    /// </summary>
    public RevenueBlock Revenue { get; set; } = null!;

    /// <summary>
    /// Null when there is no comparison period; callers must check it before reading any previous
    /// value.
    /// </summary>
    public PreviousBlocks? Previous { get; set; }

    public bool Estimated { get; set; }
}

public sealed class PlayersPoint
{
    /// <summary>
    /// Holds the bucket key; StatsDates.BucketLabel shortens a leading YYYY-MM-DD to MM/DD, or to
    /// YYYY/MM for monthly buckets, and returns anything else unchanged.
    /// </summary>
    public string Bucket { get; set; } = "";
    public int New { get; set; }
    public int Active { get; set; }
    public int Expired { get; set; }
}

public sealed class SubscriptionsPoint
{
    public string Bucket { get; set; } = "";
    public int New { get; set; }
    public int Renewals { get; set; }
    public decimal? Revenue { get; set; }
}

public sealed class RevenuePoint
{
    public string Bucket { get; set; } = "";
    public decimal Subscriptions { get; set; }
    public decimal Sales { get; set; }
    public decimal Purchases { get; set; }
    public decimal Courses { get; set; }
    public decimal? Collected { get; set; }
    public decimal Net { get; set; }
}

public sealed class CardRef
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public decimal? Price { get; set; }
    public int? Days { get; set; }
}

public sealed class ByCardRow
{
    public CardRef Card { get; set; } = new();
    public int Count { get; set; }
    public decimal? Revenue { get; set; }
    public decimal SharePct { get; set; }
}

public sealed class PersonRef
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Phone { get; set; }
}

public sealed class DebtorRow
{
    public PersonRef Player { get; set; } = new();
    public decimal Remaining { get; set; }
    public string? Since { get; set; }
}

public sealed class DebtStats
{
    public decimal Outstanding { get; set; }
    public int DebtorsCount { get; set; }
    public List<DebtorRow> Top { get; set; } = new();
}

public sealed class ExpiringCard
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

public sealed class ExpiringRow
{
    public PersonRef Player { get; set; } = new();
    public ExpiringCard? Card { get; set; }
    public string ExpiresAt { get; set; } = "";
    public int DaysLeft { get; set; }
    public string? Phone { get; set; }
    public int? SubscriptionId { get; set; }
    /// <summary>
    /// CanRenew checks CardId first and falls back to Card.Id. For example, SubscriptionId 12 with
    /// CardId null and Card.Id 5 can renew, but CardId 0 cannot, even when Card.Id is 5, because 0
    /// is not null and the fallback is never reached.
    /// </summary>
    public int? CardId { get; set; }

    /// <summary>Renewal needs both a subscription id and a card id. Derived, never serialized.</summary>
    [JsonIgnore]
    public bool CanRenew => SubscriptionId is > 0 && (CardId ?? Card?.Id) is > 0;
}

/// <summary>
/// Total is a separate number from Rows.Count, and nothing here keeps the two in step.
/// </summary>
public sealed record ExpiringPage(IReadOnlyList<ExpiringRow> Rows, int Total);

public sealed class StaffUser
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Role { get; set; }
}

public sealed class StaffRow
{
    public StaffUser User { get; set; } = new();
    public int SubscriptionsCreated { get; set; }
    public int PlayersCreated { get; set; }
    public int CoursesCreated { get; set; }
    public decimal? PaymentsCollected { get; set; }
}

/// <summary>`{"data": T}` envelope the stats endpoints return.</summary>
public sealed class Envelope<T>
{
    /// <summary>
    /// For a reference type T, Data stays null if the payload carries no data value, despite the
    /// non-nullable declaration.
    /// </summary>
    public T Data { get; set; } = default!;
}
