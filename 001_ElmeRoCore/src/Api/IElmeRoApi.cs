using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.Api;

/// <summary>
/// Typed operations over the backend. Paths and payloads come from tests/api_contract.json,
/// which is generated from the backend routes — see tools/sync-contract.ps1.
/// </summary>
public interface IElmeRoApi
{
    /// <summary>Email-or-phone + password sign-in. Returns the token, role and gym.</summary>
    Task<LoginResponse> LoginAsync(string phone, string password, CancellationToken ct = default);

    /// <summary>
    /// Refresh name/phone/type/role for the active token.
    /// </summary>
    Task<User> GetMeAsync(CancellationToken ct = default);

    /// <summary>
    /// Invalidate the token server-side (v1 single, v2 logout-token).
    /// </summary>
    Task LogoutAsync(CancellationToken ct = default);

    /// <summary>
    /// Record count for a v1 endpoint, from its <c>total_count</c>. Passes a per-page of 1,
    /// so the body is small and only the count is read.
    /// </summary>
    /// <param name="query">Extra query parameters, e.g. <c>m</c> for members.</param>
    Task<int> CountAsync(string endpoint, IReadOnlyDictionary<string, string>? query = null, CancellationToken ct = default);

    /// <summary>
    /// The cash/debts totals — period totals added to the starting balance. Pass an empty
    /// range for all-time; the same range applies to debts and hand-pays.
    /// </summary>
    Task<FinanceTotals> GetFinanceTotalsAsync(DateRange range, CancellationToken ct = default);

    /// <summary>
    /// Period card purchases, newest first, at most 100.
    /// </summary>
    Task<IReadOnlyList<CardPurchase>> GetCardPurchasesAsync(DateRange range, CancellationToken ct = default);

    /// <summary>The caller's own gym's cards, name and price — the card-plan panel.</summary>
    Task<IReadOnlyList<Card>> GetMyCardsAsync(CancellationToken ct = default);
}
