using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.Api;

/// <summary>
/// The Cash/Balance block — credit, debit, hand pays and debts, over two generations of
/// the API that share one table layout.
/// </summary>
public interface IFinanceApi
{
    /// <summary>
    /// True when the <c>api/v2/ui</c> endpoints are live and the legacy paths must not be
    /// used: v2 rewrites invoices on save, so a v1 write would drift from them, and the v1
    /// income sheet no longer counts VAT and currency.
    /// </summary>
    bool IsV2 { get; }

    // ----- Debts -----

    /// <summary>A page of debts, optionally filtered to one player — one round trip either way.</summary>
    Task<Paginated<Debt>> GetDebtsAsync(DebtsQuery query, CancellationToken ct = default);

    /// <summary>Create a debt. v1 fills the amount's integer part and the decimal columns independently.</summary>
    Task CreateDebtAsync(int playerId, decimal amount, string details, CancellationToken ct = default);

    /// <summary>
    /// Update a debt's details. The amount is NOT sent: on v1 sending it would corrupt the
    /// decimal columns whenever part was already paid.
    /// </summary>
    Task UpdateDebtAsync(int id, string details, CancellationToken ct = default);

    /// <summary>Delete a debt.</summary>
    Task DeleteDebtAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Debts of one player still owing money — the hand-pay picker, which must keep offering
    /// an owing debt even when it sits off the cached page.
    /// </summary>
    Task<IReadOnlyList<Debt>> GetOpenDebtsOfAsync(int playerId, CancellationToken ct = default);

    // ----- Hand pays -----

    /// <summary>
    /// A page of hand pays, with the debt each one is applied against.
    /// <paramref name="refresh"/> recounts the drawer's counters.
    /// </summary>
    Task<HandPaysPage> GetHandPaysAsync(HandPaysQuery query, bool refresh = true, CancellationToken ct = default);

    /// <summary>
    /// Create a hand pay. On v2 the PHP <c>floatval</c> returns 0 for an empty field, so a
    /// hand pay can only REDUCE the amount owed — never increase it or open a debt.
    /// </summary>
    Task CreateHandPayAsync(int playerId, int debtId, decimal amount, string details, CancellationToken ct = default);

    /// <summary>Delete a hand pay and give the amount back to the debt.</summary>
    Task DeleteHandPayAsync(int id, CancellationToken ct = default);

    // ----- Players -----

    /// <summary>Players the server allows paying, owing or charging money to.</summary>
    Task<IReadOnlyList<PlayerRef>> SearchPlayersAsync(string search, CancellationToken ct = default);

    // ----- Credit / debit -----

    /// <summary>Page of ledger entries within the gym and date range.</summary>
    Task<Paginated<LedgerEntry>> GetLedgerAsync(LedgerKind kind, LedgerQuery query, CancellationToken ct = default);

    /// <summary>Add a ledger entry.</summary>
    Task CreateLedgerAsync(LedgerKind kind, string details, decimal price, CancellationToken ct = default);

    /// <summary>
    /// Update a ledger entry — v1 takes only <paramref name="details"/>, v2 also takes the
    /// price.
    /// </summary>
    Task UpdateLedgerAsync(LedgerKind kind, int id, string details, decimal price, CancellationToken ct = default);

    /// <summary>
    /// Delete a ledger entry. On v2 it throws <see cref="FinanceLockedException"/> when the
    /// day is covered by a Z-report, END-report or fiscal certification.
    /// </summary>
    Task DeleteLedgerAsync(LedgerKind kind, int id, CancellationToken ct = default);

    // ----- Overview feed -----

    /// <summary>
    /// The cash/debts snapshot of the Overview — one call on v2, several on v1. A failed
    /// sub-load clears every flag first, so a miss reads as zero, never as a stale number.
    /// </summary>
    Task<CashSummaryLoad> GetCashSummaryAsync(
        DateRange range, bool withDebts = true, CancellationToken ct = default);
}
