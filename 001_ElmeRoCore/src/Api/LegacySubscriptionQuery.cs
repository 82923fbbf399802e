namespace ElmeRo.Core.Api;

/// <summary>Legacy subscription listing params (PascalCase filters).</summary>
public sealed record LegacySubscriptionQuery(
    int Page = 1, int Take = 25, string Sort = "-created_at",
    int? PlayerId = null, bool? IsActive = null,
    string? StartDate = null, string? ExpairDate = null);
