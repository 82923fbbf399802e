using System.Globalization;
using System.Text.RegularExpressions;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Members;

/// <summary>Pure math for the players module — the numbers the popup's stats, the profile's balance and charts, and the lists' filters show.</summary>
public static partial class PlayerMath
{
    /// <summary>The day part of an API timestamp ("yyyy-MM-dd…" or "yyyy-MM-ddThh:mm…"), or null when there isn't one — done textually, no time zone involved.</summary>
    [GeneratedRegex($@"^\d{{4}}-\d{{2}}-\d{{2}}")]
    private static partial Regex DatePrefix();

    public static string? DateOnly(string? value)
    {
        // The match runs on the trimmed text, so leading spaces don't hide the date; only the
        // first ten characters are kept, e.g. "2024-03-05T10:00" gives "2024-03-05".
        if (string.IsNullOrWhiteSpace(value)) return null;
        var m = DatePrefix().Match(value.Trim());
        return m.Success ? m.Value : null;
    }

    /// <summary>Today as a day string, read from the injected clock.</summary>
    public static string Today(TimeProvider clock) =>
        clock.GetLocalNow().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The member's latest subscription — the list isn't ordered, hence the scan for the greatest expiry.
    /// A missing expiry is no date, so that one never wins.</summary>
    public static Subscription? Latest(IEnumerable<Subscription> subscriptions)
    {
        Subscription? best = null;
        string? bestDay = null;
        foreach (var s in subscriptions ?? [])
        {
            // Ordinal comparison works because every kept day is the fixed-width yyyy-MM-dd form.
            var day = DateOnly(s.ExpairDate);
            if (day is null) continue;
            // The strict comparison keeps the first of several subscriptions sharing the greatest
            // expiry.
            if (bestDay is null || string.CompareOrdinal(day, bestDay) > 0)
            { best = s; bestDay = day; }
        }
        return best;
    }

    /// <summary>Where its expiry stands today — none at all (no subscription, or one without a date), days left, ending today, or expired.</summary>
    public static SubscriptionStatus Status(Subscription? sub, string today)
    {
        var day = DateOnly(sub?.ExpairDate);
        if (day is null) return SubscriptionStatus.None;
        // The day strings compare ordinally, so "today" must be in the same yyyy-MM-dd form, as
        // Today produces.
        var cmp = string.CompareOrdinal(day, today);
        return cmp > 0 ? SubscriptionStatus.Active
             : cmp == 0 ? SubscriptionStatus.EndsToday
             : SubscriptionStatus.Expired;
    }

    /// <summary>How many days left until its expiry — negative when past, null with none; a date diff, not a millisecond one, so a day is whole however the times fall.</summary>
    public static int? DaysLeft(Subscription? sub, string today)
    {
        var day = DateOnly(sub?.ExpairDate);
        if (day is null) return null;
        // ParseExact throws unless "today" is exactly yyyy-MM-dd; the expiry day is already that
        // shape but can still fail if it isn't a real date, such as a thirteenth month.
        var d = System.DateOnly.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var t = System.DateOnly.ParseExact(today, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Example: expiry 2024-03-10 and today 2024-03-05 gives 5; reversed, it gives -5.
        return d.DayNumber - t.DayNumber;
    }

    /// <summary>The summed debt prices.</summary>
    public static decimal TotalDebt(IEnumerable<Debt> debts) =>
        (debts ?? []).Sum(d => d.Price ?? 0);

    /// <summary>The amount the member owes on the current gym — the recorded balance when there is one, otherwise the
    /// debts of the member's own gym summed.</summary>
    public static decimal DebtOf(Member m)
    {
        // A recorded balance wins even when it is zero, so the debts are only summed when none is
        // recorded.
        if (m.Balance is {} b) return b;
        // No gym: nothing to match the debts against.
        if (string.IsNullOrEmpty(m.GymId)) return 0;
        // Only debts whose gym id matches exactly, case included, are counted; a null debt price
        // counts as zero.
        return TotalDebt((m.Debts ?? []).Where(d => string.Equals(d.GymId, m.GymId, StringComparison.Ordinal)));
    }

    /// <summary>The weight entries charted: each one's date (its API timestamp, truncated to a day) with its weight, the unparsable / non-positive / non-finite dropped, in date order.
    /// Ordinal comparison on the <c>yyyy-MM-dd</c> strings.</summary>
    public static IReadOnlyList<(string Day, double Weight)> WeightSeries(IEnumerable<WeightEntry> entries) =>
        (entries ?? [])
        .Select(e => (Day: DateOnly(e.Date), Weight: (double)(e.Weight ?? 0)))
        .Where(p => p.Day is not null && p.Weight > 0 && double.IsFinite(p.Weight))
        .OrderBy(p => p.Day, StringComparer.Ordinal)
        .Select(p => (Day: p.Day!, Weight: p.Weight))
        .ToList();

    /// <summary>The invoice totals, paid amounts and balances, summed over every invoice except the void ones.</summary>
    public static (decimal Total, decimal Paid, decimal Balance) InvoiceTotals(IEnumerable<Invoice> invoices)
    {
        decimal t = 0, p = 0, b = 0;
        foreach (var inv in invoices ?? [])
        {
            // "void" matches in any case; any other or missing status is counted, and missing
            // amounts add zero.
            if (string.Equals(inv.Status, "void", StringComparison.OrdinalIgnoreCase)) continue;
            t += inv.Total ?? 0;
            p += inv.PaidAmount ?? 0;
            b += inv.Balance ?? 0;
        }
        return (t, p, b);
    }

    /// <summary>The canonical gender for a recorded value — English or Arabic, case-insensitively; anything else is null.</summary>
    public static string? NormalizeGender(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "male" or "ذكر" => "Male",
        "female" or "أنثى" or "انثى" => "Female",
        _ => null,
    };
}
