using ElmeRo.Core.Models;

namespace ElmeRo.Core.Finance;

/// <summary>
/// The debt algebra: remaining, paid and status.
/// Note the asymmetry the views rely on: <see cref="Remaining"/> reads
/// <c>Price</c> (already reduced by repayments), <see cref="Paid"/> reads
/// <c>TotalPrice − Price</c> (the original debt less what is still owed).
/// </summary>
public static class DebtMath
{
    /// <summary>
    /// A negative or null Price counts as nothing owed, so Remaining is never below zero.
    /// </summary>
    public static decimal Remaining(Debt d) => Math.Max(0, d.Price ?? 0);

    /// <summary>
    /// Without a TotalPrice the total falls back to Remaining, which makes Paid zero.
    /// </summary>
    public static decimal Total(Debt d) => d.TotalPrice ?? Remaining(d);

    /// <summary>
    /// Example: TotalPrice 100, Price 30 gives Paid 70; a Price above the total is clamped to zero
    /// paid.
    /// </summary>
    public static decimal Paid(Debt d) => Math.Max(0, Total(d) - Remaining(d));

    public static DebtStatus Status(Debt d)
    {
        // Settled is checked first, so a fully repaid debt reads Paid even when the amount paid is
        // zero.
        if (Remaining(d) == 0) return DebtStatus.Paid;
        return Paid(d) > 0 ? DebtStatus.Partial : DebtStatus.Unpaid;
    }

    /// <summary>The calendar-date prefix of a repayment timestamp, for date filtering.</summary>
    public static string DateOnly(string? value) =>
        string.IsNullOrEmpty(value) ? "" : value.Length <= 10 ? value : value[..10];

    /// <summary>
    /// Every debt’s repayments as flat rows, attributing a missing nested player to the
    /// debt’s own.
    /// </summary>
    public static List<HandPayRow> Flatten(IEnumerable<Debt> debts) =>
        debts.SelectMany(d => (d.HandPay ?? []).Select(p => new HandPayRow(p, p.Player ?? d.Player, d.Id, d.Details)))
            .ToList();

    /// <summary>
    /// Returns the pays sorted by their column, and always by <c>Pay.Id</c> beneath.
    /// </summary>
    public static List<HandPayRow> Sort(IEnumerable<HandPayRow> rows, SortSpec? sort)
    {
        // With no sort spec, or one without Descending set to false, the order is descending, so
        // newest come first by default.
        var dir = sort is { Descending: false } ? 1 : -1;
        var field = sort?.Field ?? "created_at";
        var list = rows.ToList();
        list.Sort((a, b) =>
        {
            // Any field other than "price" sorts by the date prefix only, so pays on the same day
            // fall through to the Id tie-break.
            var c = field == "price"
                ? a.Pay.Price.GetValueOrDefault().CompareTo(b.Pay.Price.GetValueOrDefault())
                : string.CompareOrdinal(DateOnly(a.Pay.CreatedAt), DateOnly(b.Pay.CreatedAt));
            // The Id tie-break keeps the order deterministic across pages, since List.Sort is
            // unstable.
            if (c == 0) c = a.Pay.Id.CompareTo(b.Pay.Id);
            // Direction multiplies the tie-break too, so in descending order equal keys come out
            // with the higher Id first.
            return c * dir;
        });
        return list;
    }

    /// <summary>
    /// A paginator to the fields the partials read: page and take clamped into
    /// range, <c>From</c>/<c>To</c> null on an empty page.
    /// </summary>
    public static Paginated<T> Paginate<T>(IReadOnlyList<T> rows, int page, int take)
    {
        // A take of zero or less becomes 1, which rules out division by zero below.
        take = Math.Max(1, take);
        // An empty list still has one last page, so page 1 is valid and returns no data.
        var lastPage = Math.Max(1, (int)Math.Ceiling(rows.Count / (double)take));
        // Out-of-range pages clamp to the nearest page. Example: 25 rows, take 10, page 9 gives
        // page 3 with rows 21 to 25.
        var current = Math.Clamp(page, 1, lastPage);
        var offset = (current - 1) * take;
        var data = rows.Skip(offset).Take(take).ToList();
        return new Paginated<T>
        {
            CurrentPage = current,
            Data = data,
            From = data.Count > 0 ? offset + 1 : null,
            To = data.Count > 0 ? offset + data.Count : null,
            LastPage = lastPage,
            PerPage = take,
            Total = rows.Count,
        };
    }
}
