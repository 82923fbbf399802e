using ElmeRo.Core.Models;

namespace ElmeRo.Core.Api;

/// <summary>Query for the subscription list: paging plus player, status and date-range filters.</summary>
public sealed record V2SubscriptionQuery(
    int Page = 1,
    int PerPage = 25,
    int? PlayerId = null,
    string? Status = null,
    string? From = null,
    string? To = null);
