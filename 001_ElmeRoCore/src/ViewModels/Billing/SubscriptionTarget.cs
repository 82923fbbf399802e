using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Billing;

/// <summary>
/// The subscription a sheet charges or renews: the v2 row, or the legacy one.
/// </summary>
public sealed record SubscriptionTarget(
    int Id,
    int PlayerId,
    string PlayerName,
    int? CardId,
    bool IsActive,
    bool IsSms,
    bool IsWhatsapp,
    Subscription? Legacy = null,
    string? EndDate = null);
