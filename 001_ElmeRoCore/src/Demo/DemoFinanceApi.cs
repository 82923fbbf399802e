/*
 * Serves the finance API from lists held in memory: debts with their hand payments, a sales book
 * and a purchases book, all seeded in the constructor with dates counted back from a chosen day.
 * Queries filter and order those lists, then page them through DebtMath. Writes change the lists
 * in place. A payment lowers its debt's remaining Price and deleting it adds the amount back, so
 * Price and the payment list move together. The cash summary mixes totals computed from the books
 * with fixed figures and hands them to CashSummaryMath. Each instance owns its lists, while the
 * player array is shared by every instance.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.Finance;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.Demo;

/// <summary>
/// تنفيذ تجريبي لـ <see cref="IFinanceApi"/> يعمل على بيانات في الذاكرة دون لمس النت.
/// </summary>
public sealed class DemoFinanceApi : IFinanceApi
{
    /// <summary>
    /// Uses the local calendar date, so seeded and new dates shift from day to day; the other
    /// constructor pins them for repeatable data.
    /// </summary>
    public DemoFinanceApi() : this(DateOnly.FromDateTime(DateTime.Today)) { }

    public DemoFinanceApi(DateOnly today)
    {
        // Must be assigned first, because Time and Pay, called while seeding below, read it.
        _today = today;
        _debts = new List<Debt>();

        // Seeded figures agree with each other: 75,000 minus payments of 30,000 and 20,000 leaves
        // Price 25,000, and each payment's OldPrice and CurrentPrice chain 75,000→45,000→25,000.
        _debts.Add(new Debt
        {
            Id = 101,
            Details = "مكملات بروتين",
            TotalPrice = 75_000,
            Price = 25_000,
            PlayerId = 11,
            Player = Players[0],
            CreatedAt = Time(9),
            HandPay = new List<HandPay>
            {
                Pay(501, 101, 11, 30_000, 75_000, 6, "نقداً"),
                Pay(502, 101, 11, 20_000, 45_000, 2),
            },
        });

        _debts.Add(new Debt
        {
            Id = 102,
            Details = "اشتراك شهري",
            TotalPrice = 35_000, Price = 35_000,
            PlayerId = 12, Player = Players[1],
            CreatedAt = Time(4),
            HandPay = new List<HandPay>(),
        });

        // Fully paid debt with Price 0, so the OnlyOpen filter and GetOpenDebtsOfAsync leave it
        // out.
        _debts.Add(new Debt
        {
            Id = 103,
            Details = "قفازات تدريب",
            TotalPrice = 15_000, Price = 0,
            PlayerId = 13, Player = Players[2],
            CreatedAt = Time(12),
            HandPay = new List<HandPay> { Pay(503, 103, 13, 15_000, 15_000, 3) },
        });

        _debts.Add(new Debt
        {
            Id = 104,
            Details = "مشروبات طاقة",
            TotalPrice = 12_000, Price = 12_000,
            PlayerId = 14, Player = Players[3],
            CreatedAt = Time(1),
            HandPay = new List<HandPay>(),
        });

        _debts.Add(new Debt
        {
            Id = 105,
            Details = "كورس تدريب خاص",
            TotalPrice = 150_000, Price = 90_000,
            PlayerId = 15, Player = Players[4],
            CreatedAt = Time(20),
            HandPay = new List<HandPay> { Pay(504, 105, 15, 60_000, 150_000, 8, "تحويل") },
        });

        _sales = new List<LedgerEntry>
        {
            new() { Id = 1, Details = "مياه معدنية (كارتونة)", Price = 6_000, CreatedAt = Time(0),
                Captain = new StaffRef { Id = 3, Name = "كابتن سيف" } },
            new() { Id = 2, Details = "2 بار بروتين", Price = 8_000, CreatedAt = Time(1),
                Captain = new StaffRef { Id = 7, Name = "حسن علي" } },
            new() { Id = 3, Details = "شيكر", Price = 10_000, CreatedAt = Time(3),
                Captain = new StaffRef { Id = 3, Name = "كابتن سيف" } },
            new() { Id = 4, Details = "مكمل كرياتين", Price = 45_000, CreatedAt = Time(5),
                Captain = new StaffRef { Id = 7, Name = "حسن علي" } },
        };

        _purchases = new List<LedgerEntry>
        {
            new() { Id = 21, Details = "مواد تنظيف", Price = 40_000, CreatedAt = Time(2),
                Captain = new StaffRef { Id = 7, Name = "حسن علي" } },
            new() { Id = 22, Details = "صيانة جهاز المشي", Price = 120_000, CreatedAt = Time(6),
                Captain = new StaffRef { Id = 7, Name = "حسن علي" } },
        };
    }

    public bool IsV2 => false;

    /// <summary>
    /// All paging goes through DebtMath.Paginate, so page numbering and take limits follow its
    /// rules.
    /// </summary>
    private static Paginated<T> Page<T>(IReadOnlyList<T> rows, int page, int take)
        => DebtMath.Paginate(rows, page, take);

    // ------------------------------------------------------------------
    // دفتر الديون
    // ------------------------------------------------------------------

    public Task<Paginated<Debt>> GetDebtsAsync(DebtsQuery query, CancellationToken ct = default)
    {
        // Newest ids come first, and this order holds through the filters and paging below.
        IEnumerable<Debt> rows = _debts.OrderByDescending(d => d.Id);
        if (query.PlayerId is { } id)
            rows = rows.Where(d => d.PlayerId == id);
        // Openness comes from DebtMath.Remaining rather than Price, so it follows that method's
        // reading of a debt.
        if (query.OnlyOpen)
            rows = rows.Where(d => DebtMath.Remaining(d) > 0);
        // Case-insensitive match on the trimmed text; debts whose Details is null never match.
        if (!string.IsNullOrWhiteSpace(query.Details))
            rows = rows.Where(d => d.Details?.Contains(query.Details.Trim(),
                StringComparison.OrdinalIgnoreCase) == true);
        return Task.FromResult(Page(rows.ToList(), query.Page, query.Take));
    }

    public Task CreateDebtAsync(int playerId, decimal amount, string details, CancellationToken ct = default)
    {
        // Ids continue after the current maximum, or start at 101 when the list is empty, so a new
        // debt sorts first in GetDebtsAsync. Player stays null when the id is not in the seeded
        // players.
        _debts.Add(new Debt
        {
            Id = _debts.Select(d => d.Id).DefaultIfEmpty(100).Max() + 1,
            Details = details,
            Price = amount,
            TotalPrice = amount,
            PlayerId = playerId,
            Player = Players.FirstOrDefault(p => p.Id == playerId),
            CreatedAt = _today.ToString("yyyy-MM-dd") + " 10:00:00",
            HandPay = new List<HandPay>(),
        });
        return Task.CompletedTask;
    }

    public Task UpdateDebtAsync(int id, string details, CancellationToken ct = default)
    {
        // An unknown id is ignored without error; the same holds for DeleteDebtAsync.
        Debt? d = _debts.FirstOrDefault(x => x.Id == id);
        if (d is not null) d.Details = details;
        return Task.CompletedTask;
    }

    public Task DeleteDebtAsync(int id, CancellationToken ct = default)
    {
        _debts.RemoveAll(d => d.Id == id);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<Debt>> GetOpenDebtsOfAsync(int playerId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<Debt>>(_debts
            .Where(d => d.PlayerId == playerId && DebtMath.Remaining(d) > 0)
            .ToList());

    // ------------------------------------------------------------------
    // الدفعات
    // ------------------------------------------------------------------

    public Task<HandPaysPage> GetHandPaysAsync(HandPaysQuery query, bool refresh = true,
        CancellationToken ct = default)
    {
        // With no player filter, payments from every debt are listed.
        IEnumerable<Debt> debts = query.PlayerId is { } id
            ? _debts.Where(d => d.PlayerId == id)
            : _debts;

        // Debts are flattened into one row per payment before sorting, so paging counts payments,
        // not debts.
        var flat = DebtMath.Flatten(debts);
        var sorted = DebtMath.Sort(flat, query.Sort);
        return Task.FromResult(new HandPaysPage(Page<HandPayRow>(sorted, query.Page, query.Take), false));
    }

    public Task CreateHandPayAsync(int playerId, int debtId, decimal amount, string? details,
        CancellationToken ct = default)
    {
        // First throws InvalidOperationException when no debt has this id.
        Debt debt = _debts.First(x => x.Id == debtId);
        // A null Price counts as 0 here. Example: debt 101 at 25,000 paid 5,000 becomes 20,000,
        // with OldPrice 25,000 and CurrentPrice 20,000.
        var before = debt.Price ?? 0m;
        // Ids are unique across all debts' payments: the seeded maximum 504 gives 505, and 501 is
        // used when none exist.
        debt.Price = before - amount;

        (debt.HandPay ??= new List<HandPay>()).Add(new HandPay
        {
            Id = _debts.SelectMany(x => x.HandPay ?? new List<HandPay>()).Select(x => x.Id)
                .DefaultIfEmpty(500).Max() + 1,
            DebtId = debtId,
            PlayerId = playerId,
            Price = amount,
            OldPrice = before,
            CurrentPrice = debt.Price,
            Details = details,
            CreatedAt = _today.ToString("yyyy-MM-dd") + " 10:00:00",
        });
        return Task.CompletedTask;
    }

    public Task DeleteHandPayAsync(int id, CancellationToken ct = default)
    {
        // Every debt is checked, and the payment's amount is added back to its debt's Price before
        // removal. Example: deleting 502 raises debt 101 from 25,000 to 45,000.
        foreach (Debt d in _debts)
        {
            HandPay? p = d.HandPay?.FirstOrDefault(x => x.Id == id);
            if (p is null) continue;
            d.Price = (d.Price ?? 0) + (p.Price ?? 0);
            d.HandPay!.Remove(p);
        }
        return Task.CompletedTask;
    }

    // ------------------------------------------------------------------
    // اللاعبون
    // ------------------------------------------------------------------

    public Task<IReadOnlyList<PlayerRef>> SearchPlayersAsync(string? search,
        CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<PlayerRef>>(Players
            .Where(p => string.IsNullOrWhiteSpace(search)
                || p.Name.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList());

    // ------------------------------------------------------------------
    // الدفتران اليوميان
    // ------------------------------------------------------------------

    private List<LedgerEntry> Book(LedgerKind kind) =>
        kind == LedgerKind.Sales ? _sales : _purchases;

    public Task<Paginated<LedgerEntry>> GetLedgerAsync(LedgerKind kind, LedgerQuery query,
        CancellationToken ct = default)
    {
        IEnumerable<LedgerEntry> rows = Book(kind).OrderByDescending(e => e.Id);
        // Unlike the debt search, this match is ordinal and so case-sensitive.
        if (!string.IsNullOrWhiteSpace(query.Details))
            rows = rows.Where(e => e.Details?.Contains(query.Details.Trim()) == true);
        return Task.FromResult(Page(rows.ToList(), query.Page, query.Take));
    }

    public Task CreateLedgerAsync(LedgerKind kind, string details, decimal price,
        CancellationToken ct = default)
    {
        // Ids are counted per book: seeded sales give 5 and purchases give 23, while an empty book
        // starts at 1. No Captain is set on new entries.
        List<LedgerEntry> book = Book(kind);
        book.Add(new LedgerEntry
        {
            Id = book.Select(e => e.Id).DefaultIfEmpty(0).Max() + 1,
            Details = details,
            Price = price,
            CreatedAt = _today.ToString("yyyy-MM-dd") + " 10:00:00",
        });
        return Task.CompletedTask;
    }

    public Task UpdateLedgerAsync(LedgerKind kind, int id, string details, decimal price,
        CancellationToken ct = default)
    {
        // Both fields are overwritten together; an unknown id is ignored.
        LedgerEntry? e = Book(kind).FirstOrDefault(x => x.Id == id);
        if (e is not null) { e.Details = details; e.Price = price; }
        return Task.CompletedTask;
    }

    public Task DeleteLedgerAsync(LedgerKind kind, int id, CancellationToken ct = default)
    {
        Book(kind).RemoveAll(e => e.Id == id);
        return Task.CompletedTask;
    }

    // ------------------------------------------------------------------
    // الصندوق والمالية
    // ------------------------------------------------------------------

    public Task<CashSummaryLoad> GetCashSummaryAsync(DateRange range, bool withDebts = true,
        CancellationToken ct = default)
    {
        // Subscription and Course are fixed figures. Sales and purchases are summed live into one
        // row each; the seeded books give 69,000 over 4 entries and 160,000 over 2, and a null
        // Price counts as 0.
        FinanceTotals totals = new()
        {
            Subscription = 12_450_000,
            Sales = new List<SumRow> { new SumRow { Total = _sales.Sum(s => s.Price ?? 0), Count = _sales.Count } },
            Purchase = new List<SumRow> { new SumRow { Total = _purchases.Sum(s => s.Price ?? 0), Count = _purchases.Count } },
            Course = new List<SumRow> { new SumRow { Total = 750_000, Count = 15 } },
        };

        // With withDebts false, null is passed so no debts enter the summary; the range is
        // normalized before use.
        CashSummary summary = CashSummaryMath.FromLegacy(totals,
            withDebts ? _debts : null, range.Normalized());
        return Task.FromResult(new CashSummaryLoad(summary, false, null));
    }

    // ------------------------------------------------------------------
    // بيانات تجريبية
    // ------------------------------------------------------------------

    private static readonly PlayerRef[] Players =
    {
        new() { Id = 11, Name = "علي حسين الجبوري", Phone = "07701234567" },
        new() { Id = 12, Name = "مصطفى كريم", Phone = "07809876543" },
        new() { Id = 13, Name = "حيدر عباس", Phone = "07501112233" },
        new() { Id = 14, Name = "يوسف أحمد", Phone = "07714445566" },
        new() { Id = 15, Name = "محمد جاسم العبيدي", Phone = "07832221100" },
    };

    private readonly List<Debt> _debts;
    private readonly List<LedgerEntry> _sales;
    private readonly List<LedgerEntry> _purchases;
    private readonly DateOnly _today;

    /// <summary>
    /// Seeded timestamps use the fixed 05:30:00 time, while entries created later use 10:00:00, all
    /// as "yyyy-MM-dd HH:mm:ss" text.
    /// </summary>
    private string Time(int daysBack) => _today.AddDays(-daysBack).ToString("yyyy-MM-dd") + " 05:30:00";

    /// <summary>
    /// CurrentPrice is derived as before minus amount, so callers must pass the debt's balance
    /// before this payment to keep the chain consistent.
    /// </summary>
    private HandPay Pay(int id, int debt, int player, decimal amount, decimal before,
        int daysBack, string? notes = null)
        => new()
        {
            Id = id,
            DebtId = debt,
            PlayerId = player,
            Price = amount,
            OldPrice = before,
            CurrentPrice = before - amount,
            Details = notes,
            CreatedAt = Time(daysBack),
        };
}
