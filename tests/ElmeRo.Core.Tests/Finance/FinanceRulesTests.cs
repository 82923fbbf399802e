/*
 * Checks the finance rules that need no HTTP: amount parsing, debt arithmetic and sorting, local
 * paging, cash summary math for both flavors, form validation keys, period presets, role
 * permissions, sort toggling and error texts. Each test calls one static helper with small
 * hand-built inputs and compares exact results, so the cases double as worked examples of those
 * rules.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Finance;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;
using ElmeRo.Core.ViewModels.Finance;

namespace ElmeRo.Core.Tests.Finance;

public class FinanceRulesTests
{
    /// <summary>
    /// Comma thousands, Arabic-Indic and Persian digits, the Arabic decimal sign, inner spaces and
    /// a minus are accepted; exponents, letters and blank text give null.
    /// </summary>
    [Theory]
    [InlineData("1,250.5", "1250.5")]
    [InlineData("٣٠٠٠", "3000")]
    [InlineData("۱۲٫۵", "12.5")]
    [InlineData(" 7 000 ", "7000")]
    [InlineData("-5", "-5")]
    [InlineData("1e3", null)]
    [InlineData("abc", null)]
    [InlineData("  ", null)]
    public void Amounts_read_as_typed(string text, string? expected) =>
        Assert.Equal(expected is null ? null : decimal.Parse(expected, System.Globalization.CultureInfo.InvariantCulture), Amounts.Parse(text));

    /// <summary>
    /// Price is what remains and TotalPrice the original amount. Remaining is Price floored at 0;
    /// Paid is total less remaining, floored at 0. For example, 30 of 100 leaves 70 paid, which is
    /// Partial; 120 of 100 pays nothing and stays Unpaid; nothing left is Paid.
    /// </summary>
    [Theory]
    [InlineData(30, 100, 30, 70, DebtStatus.Partial)]
    [InlineData(100, 100, 100, 0, DebtStatus.Unpaid)]
    [InlineData(0, 100, 0, 100, DebtStatus.Paid)]
    [InlineData(-5, 100, 0, 100, DebtStatus.Paid)]
    [InlineData(120, 100, 120, 0, DebtStatus.Unpaid)]
    [InlineData(30, null, 30, 0, DebtStatus.Unpaid)]
    [InlineData(null, null, 0, 0, DebtStatus.Paid)]
    public void Debt_remaining_paid_and_status(int? price, int? total, int remaining, int paid, DebtStatus status)
    {
        var d = new Debt { Price = price, TotalPrice = total };
        Assert.Equal((remaining, paid, status), ((int)DebtMath.Remaining(d), (int)DebtMath.Paid(d), DebtMath.Status(d)));
    }

    private static HandPayRow PayRow(int id, decimal price, string date) =>
        new(new HandPay { Id = id, Price = price, CreatedAt = date + " 10:00:00" }, null, 1, null);

    [Fact]
    public void Pays_sort_newest_first_by_default_and_by_their_column_with_the_id_beneath()
    {
        // Ids 1 and 3 share a date and a price, so only the id separates them.
        var rows = new[] { PayRow(1, 50, "2025-06-01"), PayRow(2, 10, "2025-06-03"), PayRow(3, 50, "2025-06-01") };

        // By default the newer date comes first, and the tie is broken by id descending (3 before
        // 1); sorting by ascending price puts the 10 first and breaks the tie by id ascending (1
        // before 3).
        Assert.Equal([2, 3, 1], DebtMath.Sort(rows, null).Select(r => r.Pay.Id));
        Assert.Equal([2, 1, 3], DebtMath.Sort(rows, new SortSpec("price", false)).Select(r => r.Pay.Id));
    }

    /// <summary>
    /// Page 9 of 25 rows at 10 per page clamps to page 3 (rows 21 to 25); page 0 becomes page 1; an
    /// empty list gives no From or To and one page; take 0 acts as one row per page.
    /// </summary>
    [Theory]
    [InlineData(25, 10, 9, 3, 21, 25, 3)]
    [InlineData(25, 10, 0, 1, 1, 10, 3)]
    [InlineData(0, 10, 1, 1, null, null, 1)]
    [InlineData(3, 0, 2, 2, 2, 2, 3)]
    public void Paginate_clamps_page_and_take(int count, int take, int page, int current, int? from, int? to, int last)
    {
        var p = DebtMath.Paginate(Enumerable.Range(1, count).ToList(), page, take);
        Assert.Equal((current, from, to, last, count), (p.CurrentPage, p.From, p.To, p.LastPage, p.Total));
    }

    /// <summary>
    /// Payment ids are the debt id times ten plus the payment's position, and a debt's remaining is
    /// its price.
    /// </summary>
    private static Debt D(int id, int player, decimal price, decimal total, string created, params (decimal Price, string Date)[] pays) => new()
    {
        Id = id, PlayerId = player, Player = new PlayerRef { Id = player, Name = "P" + player },
        Price = price, TotalPrice = total, CreatedAt = created + " 08:00:00",
        HandPay = pays.Select((p, i) => new HandPay { Id = id * 10 + i, Price = p.Price, CreatedAt = p.Date + " 09:00:00" }).ToList(),
    };

    [Fact]
    public void Top_debtors_group_by_player_rank_by_remaining_then_id_and_count_every_debtor()
    {
        var debts = Enumerable.Range(1, 6).Select(i => D(i, 10 + i, 100, 100, "2025-06-01")).ToList();
        debts.Add(D(7, 16, 50, 50, "2025-06-01"));
        debts.Add(D(8, 20, 0, 100, "2025-06-01"));

        // Players 11 to 16 each owe 100, and player 16 owes another 50 on debt 7. Player 20's debt
        // has nothing left, so six debtors are counted. Player 16 leads with 150 over 2 debts,
        // ties at 100 go by ascending player id, and only five are kept, so player 15 drops out.
        var (top, count) = CashSummaryMath.TopDebtors(debts);

        Assert.Equal(6, count);
        Assert.Equal([16, 11, 12, 13, 14], top.Select(t => t.Player.Id));
        Assert.Equal((150m, 2), (top[0].Remaining, top[0].Debts));
    }

    [Fact]
    public void Legacy_summary_takes_the_range_for_collected_and_opened_and_the_whole_account_for_outstanding()
    {
        var range = new DateRange(new DateOnly(2025, 6, 1), new DateOnly(2025, 6, 30));
        var totals = new FinanceTotals
        {
            Subscription = 1000,
            Sales = [new SumRow { Total = 300, Count = 3 }, new SumRow { Total = 999, Count = 9 }],
            Course = [],
            Purchase = [new SumRow { Total = 500, Count = 2 }],
        };
        Debt[] debts =
        [
            D(1, 1, 40, 100, "2025-05-20", (50, "2025-05-30"), (10, "2025-06-02")),
            D(2, 2, 70, 70, "2025-06-10"),
        ];

        // Only the first row of each totals list is read: the second sales row (999, 9) changes
        // neither Income nor SalesCount, and an empty course list counts 0.
        var s = CashSummaryMath.FromLegacy(totals, debts, range);

        Assert.Equal((1300m, 500m, 800m), (s.Income, s.Expenses, s.Net));
        Assert.Equal((3, 0, 2), (s.SalesCount, s.CoursesCount, s.PurchasesCount));
        // Collected counts only payments inside the range: the 10 paid on June 2, not the 50 paid
        // in May.
        Assert.Equal(new SumCount(10, 1), s.Collected);
        // Outstanding covers the whole account, 40 plus 70 is 110 across two debtors, while opened
        // counts only debt 2, created on June 10.
        Assert.Equal(new DebtsBlock(110, 2, new SumCount(70, 1)), s.Debts);
        Assert.Null(CashSummaryMath.FromLegacy(totals, null, range).Debts);
    }

    [Fact]
    public void V2_summary_keeps_the_servers_net_and_at_most_five_top_debtors()
    {
        var v2 = new V2FinanceSummary
        {
            Sales = new V2SumCount { Total = 200, Count = 2 },
            Purchases = new V2SumCount { Total = 50 },
            Net = 7,
            Debts = new V2DebtsSummary { Outstanding = 90, Top = Enumerable.Range(1, 7).Select(i => new V2TopDebtor { Remaining = i }).ToList() },
        };

        var s = CashSummaryMath.FromV2(v2, default);

        // Income is the 200 in sales with subscriptions absent, and Net is the server's 7 rather
        // than 200 less 50.
        Assert.Equal((200m, 50m, 7m), (s.Income, s.Expenses, s.Net));
        Assert.Equal(5, s.TopDebtors.Count);
        // A missing V2 summary still gives a summary, with Net 0.
        Assert.Equal(0m, CashSummaryMath.FromV2(null, default).Net);
    }

    /// <summary>
    /// 1 of 8 is 12.5 and rounds up to 13; results above 100 are not capped, a negative part gives
    /// 0, and a zero whole gives 0 instead of dividing.
    /// </summary>
    [Theory]
    [InlineData(50, 200, 25)]
    [InlineData(1, 8, 13)]
    [InlineData(300, 100, 300)]
    [InlineData(-5, 100, 0)]
    [InlineData(5, 0, 0)]
    public void Percent_of_income(int part, int whole, int expected) =>
        Assert.Equal(expected, CashSummaryMath.PercentOf(part, whole));

    [Theory]
    [InlineData(LedgerKind.Sales, 500, 3, 200)]
    [InlineData(LedgerKind.Purchases, 200, 1, 500)]
    public void Ledger_totals_lead_with_the_pages_own_kind_and_net_is_sales_less_purchases(LedgerKind kind, int total, int count, int other)
    {
        var s = new CashSummary(default, 0, 500, 0, 200, 0, 3, 0, 1, new SumCount(0, 0), null!, []);
        // In this summary sales are 500 over 3 entries and purchases 200 over 1. The page's own
        // kind leads, the other book comes third, and the net is 500 less 200, or 300, whichever
        // kind is shown.
        Assert.Equal(new LedgerTotals(total, count, other, 300), LedgerTotals.From(s, kind));
    }

    [Theory]
    [InlineData("debtDetails", "", "Fin_Debts_V_DetailsRequired")]
    [InlineData("debtDetails", "  gloves  ", null)]
    [InlineData("debtDetails", "256", "Fin_Debts_V_DetailsMax")]
    [InlineData("debtAmount", "abc", "Fin_Debts_V_PriceRequired")]
    [InlineData("debtAmount", "0", "Fin_Debts_V_PricePositive")]
    [InlineData("debtAmount", "٥٠٠", null)]
    [InlineData("payAmount", "", "Fin_Pays_V_PriceRequired")]
    [InlineData("payAmount", "-1", "Fin_Pays_V_PricePositive")]
    [InlineData("payAmount", "26", "Fin_Pays_V_PriceMax")]
    [InlineData("payAmount", "25", null)]
    [InlineData("payNotes", "256", "Fin_Pays_V_DetailsMax")]
    [InlineData("payNotes", "", null)]
    [InlineData("ledgerDetails", " ", "Fin_Ledger_E_DetailsRequired")]
    [InlineData("ledgerDetails", "256", "Fin_Ledger_E_TooLong")]
    [InlineData("ledgerPrice", " ", "Fin_Ledger_E_PriceRequired")]
    [InlineData("ledgerPrice", "0", "Fin_Ledger_E_PriceInvalid")]
    [InlineData("ledgerPrice", "x", "Fin_Ledger_E_PriceInvalid")]
    [InlineData("ledgerPrice", "9.5", null)]
    public void Form_rules_give_their_keys(string rule, string text, string? key)
    {
        // "256" stands for a text one longer than the limit.
        if (text == "256") text = new string('x', FinanceRules.DetailsMax + 1);
        // The default arm runs LedgerPrice, which covers the "ledgerPrice" cases.
        FieldError? e = rule switch
        {
            "debtDetails" => FinanceRules.DebtDetails(text),
            "debtAmount" => FinanceRules.DebtAmount(text),
            "payAmount" => FinanceRules.PayAmount(text, 25),
            "payNotes" => FinanceRules.PayNotes(text),
            "ledgerDetails" => FinanceRules.LedgerDetails(text),
            _ => FinanceRules.LedgerPrice(text),
        };
        // A null key means the rule passed; padded "  gloves  " passes, zero amounts fail, 26 is
        // over the cap of 25 while 25 passes, and empty pay notes are allowed.
        Assert.Equal(key, e?.Key);
    }

    [Fact]
    public void Player_and_debt_are_required_and_an_unknown_remaining_sets_no_cap()
    {
        Assert.Equal("Fin_Debts_V_PlayerRequired", FinanceRules.DebtPlayer(null)?.Key);
        Assert.Equal("Fin_Pays_V_PlayerRequired", FinanceRules.PayPlayer(null)?.Key);
        Assert.Equal("Fin_Pays_V_DebtRequired", FinanceRules.PayDebt(null)?.Key);
        Assert.Null(FinanceRules.DebtPlayer(3));
        // With no known remaining, the pay amount has no upper cap.
        Assert.Null(FinanceRules.PayAmount("1000000", null));
    }

    [Theory]
    [InlineData(PeriodPreset.Today, "2025-06-18", "2025-06-18")]
    [InlineData(PeriodPreset.Week, "2025-06-14", "2025-06-20")]
    [InlineData(PeriodPreset.Month, "2025-06-01", "2025-06-30")]
    [InlineData(PeriodPreset.LastMonth, "2025-05-01", "2025-05-31")]
    [InlineData(PeriodPreset.Year, "2025-01-01", "2025-12-31")]
    [InlineData(PeriodPreset.Custom, "2025-06-01", "2025-06-30")]
    public void Period_presets_resolve_against_today(PeriodPreset preset, string from, string to)
    {
        // Today is 2025-06-18. The week runs from Saturday June 14 to Friday June 20, and Custom
        // falls back to the current month.
        var r = Periods.RangeOf(preset, FinanceTestKit.Today);
        Assert.Equal((from, to), (r.FromText, r.ToText));
    }

    [Fact]
    public void A_range_names_its_preset_or_custom()
    {
        var today = FinanceTestKit.Today;
        // A range is named by the preset that produces it; May's month is LastMonth relative to
        // June 18, and today to tomorrow matches no preset.
        Assert.Equal(PeriodPreset.Week, Periods.PresetOf(Periods.RangeOf(PeriodPreset.Week, today), today));
        Assert.Equal(PeriodPreset.LastMonth, Periods.PresetOf(DateRange.MonthOf(new DateOnly(2025, 5, 9)), today));
        Assert.Equal(PeriodPreset.Custom, Periods.PresetOf(new DateRange(today, today.AddDays(1)), today));
    }

    [Theory]
    [InlineData(Role.Admin, FinanceAction.DebtsDelete, true)]
    [InlineData(Role.Dev, FinanceAction.BooksManage, true)]
    [InlineData(Role.Captain, FinanceAction.DebtsCreate, true)]
    [InlineData(Role.Captain, FinanceAction.HandPaysList, true)]
    [InlineData(Role.Captain, FinanceAction.DebtsUpdate, false)]
    [InlineData(Role.Captain, FinanceAction.HandPaysDelete, false)]
    [InlineData(Role.Captain, FinanceAction.SummaryView, false)]
    [InlineData(Role.Owner, FinanceAction.DebtsList, false)]
    [InlineData(Role.Player, FinanceAction.DebtsList, false)]
    [InlineData(null, FinanceAction.DebtsList, false)]
    public void Permissions_by_role(Role? role, FinanceAction action, bool allowed) =>
        Assert.Equal(allowed, FinancePermissions.Can(role, action));

    /// <summary>
    /// A new column starts ascending with no prefix, toggling the same column adds "-", and moving
    /// to another column starts it ascending again.
    /// </summary>
    [Fact]
    public void Sorting_a_column_toggles_its_direction_and_a_new_column_starts_ascending()
    {
        var s = SortSpec.Toggle(null, "price");
        Assert.Equal("price", s.ToQuery());
        Assert.Equal("-price", (s = SortSpec.Toggle(s, "price")).ToQuery());
        Assert.Equal("created_at", SortSpec.Toggle(s, "created_at").ToQuery());
    }

    [Fact]
    public void A_rejected_write_shows_the_servers_first_message_and_fields_are_tried_in_order()
    {
        var loc = FinanceTestKit.Loc();
        var fields = new Dictionary<string, string[]> { ["total"] = ["too big"], ["price"] = ["bad price"] };
        var rejected = new ApiException(ApiErrorKind.Validation, 422, "invalid", fields);

        // A validation error shows the first message of the first field in the dictionary, "too
        // big" from total; a conflict shows the server's own text; a server error shows the
        // localized text with its status, not "boom".
        Assert.Equal("too big", FinanceErrors.ForWrite(rejected, loc));
        Assert.Equal("taken", FinanceErrors.ForWrite(new ApiException(ApiErrorKind.Conflict, 409, "taken"), loc));
        Assert.Equal(loc.Format("Error_Server", 500), FinanceErrors.ForWrite(new ApiException(ApiErrorKind.Server, 500, "boom"), loc));
        // The field names are tried in the order given, so price's message wins even though total
        // also has one; a field with no messages gives null.
        Assert.Equal("bad price", FinanceErrors.Field(rejected, "price", "total"));
        Assert.Null(FinanceErrors.Field(rejected, "details"));
    }

    [Fact]
    public void A_failed_load_adds_the_servers_text_only_when_it_says_something_of_its_own()
    {
        var loc = FinanceTestKit.Loc();
        var forbidden = new ApiException(ApiErrorKind.Forbidden, 403, "no books");
        var unreachable = new ApiException(ApiErrorKind.Unreachable, null, "socket");

        // The forbidden reply's own text is added in parentheses after the localized reason, while
        // the unreachable error's "socket" is left out.
        Assert.Equal(loc.Format("Fin_LoadError", loc["Error_Forbidden"] + " (no books)"), FinanceErrors.ForLoad(forbidden, loc));
        Assert.Equal(loc.Format("Fin_LoadError", loc["Error_Unreachable"]), FinanceErrors.ForLoad(unreachable, loc));
    }
}
