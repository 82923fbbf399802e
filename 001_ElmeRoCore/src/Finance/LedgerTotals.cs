namespace ElmeRo.Core.Finance;

using ElmeRo.Core.Models;

/// <summary>Two-column totals (sales|purchases) of the page — the ledger head.</summary>
public sealed record LedgerTotals(decimal Total, int Count, decimal OtherTotal, decimal Net)
{
    /// <summary>Ledger head totals of the page summary: for sales pages the
    /// totals are sales/purchases, otherwise purchases/sales; net = sales − purchases.</summary>
    public static LedgerTotals From(CashSummary? s, LedgerKind kind)
    {
        // A null summary gives zero totals and counts in both columns.
        var sales = (Total: s?.Sales ?? 0m, Count: s?.SalesCount ?? 0);
        var purchases = (Total: s?.Purchases ?? 0m, Count: s?.PurchasesCount ?? 0);
        var head = kind == LedgerKind.Sales ? sales : purchases;
        var other = kind == LedgerKind.Sales ? purchases : sales;
        // Net is always sales − purchases, whichever column leads. For example, sales 500 and
        // purchases 200 give a net of 300 on both pages.
        return new LedgerTotals(head.Total, head.Count, other.Total, sales.Total - purchases.Total);
    }
}
