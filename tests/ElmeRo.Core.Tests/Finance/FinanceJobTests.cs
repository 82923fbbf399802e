/*
 * Walks each finance page view model through a user's job against the demo finance API and its
 * seeded data, the way PageFactory builds the pages. Each test opens a page with Opened, acts
 * through its commands and bound properties, and checks Rows, Editor, Confirm, Notice and the
 * displayed texts, with Money and loc formatting amounts and messages. Dates depend on the kit's
 * fixed Clock and Today, and every count and amount below comes from the demo seed. The last test
 * repeats the pages as a captain to check what that role may do.
 */
using ElmeRo.Core.Finance;
using ElmeRo.Core.Models;
using ElmeRo.Core.ViewModels.Finance;
using static ElmeRo.Core.Tests.Finance.FinanceTestKit;

namespace ElmeRo.Core.Tests.Finance;

/// <summary>One test a job, each page built as PageFactory builds it over the demo finance API.</summary>
public class FinanceJobTests
{
    [Fact]
    public async Task Debts_list_shows_newest_first_with_amounts_and_an_expandable_payment_log()
    {
        var loc = Loc();
        var page = await Opened(new DebtsViewModel(DemoApi(), await AdminAsync(), loc));

        // Rows come newest first by id. Debt 101 had 75,000 with 50,000 paid, leaving 25,000,
        // which is Partial.
        Assert.Equal([105, 104, 103, 102, 101], page.Rows.Select(r => r.Id));
        var row = page.Rows.Single(r => r.Id == 101);
        Assert.Equal((Money(75_000, loc), Money(50_000, loc), Money(25_000, loc), DebtStatus.Partial),
            (row.TotalText, row.PaidText, row.RemainingText, row.Status));
        row.ToggleExpandCommand.Execute(null);
        Assert.True(row.IsExpanded);
        // Payments are listed newest first: 75,000 less 30,000 leaves 45,000, then 45,000 less
        // 20,000 leaves 25,000, which is why the first listed payment runs from 45,000 to 25,000.
        Assert.Equal([Money(20_000, loc), Money(30_000, loc)], row.Payments.Select(p => p.Amount));
        Assert.Equal((Money(45_000, loc), Money(25_000, loc)), (row.Payments[0].Before, row.Payments[0].After));
        Assert.False(page.Rows.Single(r => r.Id == 103).CanPay);
        Assert.Equal(loc.Format("Fin_Table_Pagination", 1, 5, 5), page.PageText);
    }

    [Fact]
    public async Task Debts_filter_drawer_narrows_the_list_and_clearing_brings_all_back()
    {
        var page = await Opened(new DebtsViewModel(DemoApi(), await AdminAsync(), Loc()));

        // Setting OnlyOpen reloads at once (five rows drop to four), while DetailsFilter only
        // takes effect through ApplyFiltersCommand.
        page.OnlyOpen = true;
        Assert.Equal(4, page.Rows.Count);
        page.DetailsFilter = "بروتين";
        await page.ApplyFiltersCommand.ExecuteAsync(null);
        Assert.Equal([101], page.Rows.Select(r => r.Id));
        // Two filters are active: OnlyOpen and the details text.
        Assert.Equal(2, page.ActiveFilterCount);

        await page.ClearFiltersCommand.ExecuteAsync(null);
        // Presetting the player filter also reloads without an apply, and it is then the only
        // active filter.
        page.FilterPlayer.Preset(new PlayerRef { Id = 13, Name = "حيدر عباس" });
        Assert.Equal([103], page.Rows.Select(r => r.Id));
        Assert.Equal(1, page.ActiveFilterCount);
    }

    [Fact]
    public async Task Debts_page_through_and_sorting_from_the_last_page_enables_next_again()
    {
        var page = await Opened(new DebtsViewModel(DemoApi(), await AdminAsync(), Loc()));
        // Changing Take reloads at once: five rows at two per page give three pages.
        page.Take = 2;
        Assert.Equal(3, page.LastPage);
        Assert.Equal([105, 104], page.Rows.Select(r => r.Id));

        await page.NextPageCommand.ExecuteAsync(null);
        await page.NextPageCommand.ExecuteAsync(null);
        Assert.Equal([101], page.Rows.Select(r => r.Id));
        Assert.False(page.NextPageCommand.CanExecute(null));

        var nextChanged = 0;
        page.NextPageCommand.CanExecuteChanged += (_, _) => nextChanged++;
        // Sorting goes back to page 1 and must raise CanExecuteChanged on NextPage, or a next
        // button disabled on the last page would stay disabled.
        await page.SortByCommand.ExecuteAsync("price");
        Assert.Equal(1, page.Page);
        Assert.True(nextChanged > 0);
    }

    [Fact]
    public async Task Adding_a_debt_shows_field_errors_on_an_empty_save_then_records_it()
    {
        var loc = Loc();
        var page = await Opened(new DebtsViewModel(DemoApi(), await AdminAsync(), loc));
        page.AddCommand.Execute(null);
        var form = Assert.IsType<DebtFormViewModel>(page.Editor);

        // An empty save fills all three field errors and keeps the same form open.
        await form.SaveCommand.ExecuteAsync(null);
        Assert.Equal((loc["Fin_Debts_V_PlayerRequired"], loc["Fin_Debts_V_PriceRequired"], loc["Fin_Debts_V_DetailsRequired"]),
            (form.PlayerError, form.AmountError, form.DetailsError));
        Assert.Same(form, page.Editor);

        form.Player.Selected = form.Player.Options.Single(p => p.Id == 14);
        // Arabic-Indic digits are accepted and the padded details are trimmed, so the new debt is
        // stored as 7000 and "حزام" with the next id, 106, at the top of the list.
        form.AmountText = "٧٠٠٠";
        form.Details = " حزام ";
        await form.SaveCommand.ExecuteAsync(null);

        Assert.Null(page.Editor);
        Assert.Equal(loc["Fin_Done_Create"], page.Notice);
        var added = page.Rows[0].Debt;
        Assert.Equal((106, 14, 7000m, "حزام"), (added.Id, added.PlayerId, added.TotalPrice, added.Details));
    }

    [Fact]
    public async Task Paying_a_debt_is_capped_at_what_remains_and_lowers_it()
    {
        var loc = Loc();
        var page = await Opened(new DebtsViewModel(DemoApi(), await AdminAsync(), loc));
        // Paying from a row fixes the form to that debt and shows its 25,000 remaining.
        page.PayCommand.Execute(page.Rows.Single(r => r.Id == 101));
        var form = Assert.IsType<HandPayFormViewModel>(page.Editor);
        Assert.Equal((true, Money(25_000, loc)), (form.IsFixed, form.RemainingText));

        form.AmountText = "30000";
        await form.SaveCommand.ExecuteAsync(null);
        // 30,000 is over the 25,000 left, so the save is refused with the cap in the message.
        Assert.Equal(loc.Format("Fin_Pays_V_PriceMax", "25,000"), form.AmountError);

        form.AmountText = "5000";
        await form.SaveCommand.ExecuteAsync(null);
        var row = page.Rows.Single(r => r.Id == 101);
        // 25,000 less 5,000 leaves 20,000, and the new payment brings the log to three.
        Assert.Equal((20_000m, 3), (row.Remaining, row.Payments.Count));
    }

    [Fact]
    public async Task Deleting_a_debt_asks_first_and_cancel_keeps_it()
    {
        var loc = Loc();
        var page = await Opened(new DebtsViewModel(DemoApi(), await AdminAsync(), loc));
        var row = page.Rows.Single(r => r.Id == 104);

        page.DeleteCommand.Execute(row);
        // Cancel only closes the confirmation; all five rows stay.
        page.Confirm!.CancelCommand.Execute(null);
        Assert.Null(page.Confirm);
        Assert.Equal(5, page.Rows.Count);

        page.DeleteCommand.Execute(row);
        Assert.Contains(row.Details, page.Confirm!.Message);
        await page.Confirm.ConfirmCommand.ExecuteAsync(null);
        Assert.Null(page.Confirm);
        Assert.Equal(loc["Fin_Done_Delete"], page.Notice);
        Assert.DoesNotContain(page.Rows, r => r.Id == 104);
    }

    [Fact]
    public async Task Hand_pays_list_and_a_new_pay_against_the_players_only_open_debt()
    {
        var loc = Loc();
        var page = await Opened(new HandPaysViewModel(DemoApi(), await AdminAsync(), loc));
        // The order follows payment date, not id. The first row is the 20,000 payment on the
        // protein debt, taken when 45,000 remained.
        Assert.Equal([502, 503, 501, 504], page.Rows.Select(r => r.Id));
        Assert.Equal(("مكملات بروتين", Money(45_000, loc)), (page.Rows[0].DebtText, page.Rows[0].BeforeText));

        page.AddCommand.Execute(null);
        var form = Assert.IsType<HandPayFormViewModel>(page.Editor);
        form.Player.Selected = form.Player.Options.Single(p => p.Id == 12);
        // Choosing player 12 picks debt 102 by itself, that player's only open debt.
        Assert.Equal(102, form.SelectedDebt?.Id);
        form.AmountText = "10000";
        await form.SaveCommand.ExecuteAsync(null);

        Assert.Null(page.Editor);
        Assert.Equal(5, page.Total);
        page.FilterPlayer.Preset(new PlayerRef { Id = 12 });
        var pay = Assert.Single(page.Rows);
        // The new 10,000 payment ran from 35,000 down to 25,000.
        Assert.Equal((Money(35_000, loc), Money(25_000, loc)), (pay.BeforeText, pay.AfterText));
    }

    [Theory]
    [InlineData(LedgerKind.Sales, 4, 69_000, 160_000)]
    [InlineData(LedgerKind.Purchases, 2, 160_000, 69_000)]
    public async Task Ledger_lists_its_book_with_totals_filters_and_adds(LedgerKind kind, int count, int total, int other)
    {
        var loc = Loc();
        var page = await Opened(new LedgerViewModel(DemoApi(), await AdminAsync(), loc, Clock, kind));

        Assert.Equal(count, page.Rows.Count);
        // Tiles are this book's total, its row count, the other book's total and the net. Net is
        // sales less purchases for both kinds: 69,000 less 160,000 gives -91,000, shown with a
        // minus and flagged negative.
        Assert.Equal([Money(total, loc), count.ToString(), Money(other, loc), "-" + Money(91_000, loc)], page.Tiles.Select(t => t.Value));
        Assert.True(page.Tiles[3].IsNegative);
        // A from date after the current to of 2025-06-30 is put in order, giving 06-30 to 07-09.
        page.FromDate = new DateTime(2025, 7, 9);
        Assert.Equal(("2025-06-30", "2025-07-09"), (page.Range.FromText, page.Range.ToText));
        page.ThisMonthCommand.Execute(null);
        Assert.Equal(("2025-06-01", "2025-06-30"), (page.Range.FromText, page.Range.ToText));

        page.AddCommand.Execute(null);
        var form = Assert.IsType<LedgerFormViewModel>(page.Editor);
        await form.SaveCommand.ExecuteAsync(null);
        Assert.Equal((loc["Fin_Ledger_E_DetailsRequired"], loc["Fin_Ledger_E_PriceRequired"]), (form.DetailsError, form.PriceError));
        form.Details = "zzz item";
        form.PriceText = "1000";
        await form.SaveCommand.ExecuteAsync(null);
        Assert.Equal(Money(total + 1000, loc), page.Tiles[0].Value);

        page.DetailsFilter = "zzz";
        await page.ApplyFiltersCommand.ExecuteAsync(null);
        // The new entry is dated by the test clock (2025-06-18) and raises the book total by
        // 1,000.
        Assert.Equal((Money(1000, loc), "2025-06-18"), (Assert.Single(page.Rows).PriceText, page.Rows[0].Date));
    }

    [Fact]
    public async Task Cash_summary_shows_the_months_tiles_breakdown_and_debtors_and_follows_the_period()
    {
        var loc = Loc();
        var page = await Opened(new CashSummaryViewModel(DemoApi(), await AdminAsync(), loc, Clock));

        Assert.Equal(PeriodPreset.Month, page.SelectedPreset?.Preset);
        // The first three figures hold together: 13,269,000 less 160,000 is 13,109,000.
        Assert.Equal([Money(13_269_000, loc), Money(160_000, loc), Money(13_109_000, loc), Money(125_000, loc)],
            page.Kpis.Select(k => k.Value));
        Assert.Equal(["Subscriptions", "Sales", "Courses", "Purchases"], page.Breakdown.Select(b => b.Key));
        Assert.Equal((Money(162_000, loc), "4", Money(137_000, loc)), (page.OutstandingText, page.DebtorsText, page.OpenedText));
        Assert.Equal(["محمد جاسم العبيدي", "مصطفى كريم", "علي حسين الجبوري", "يوسف أحمد"], page.TopDebtors.Select(t => t.Name));

        page.SelectedPreset = page.PresetOptions.Single(o => o.Preset == PeriodPreset.Today);
        Assert.Equal((Today, Today), (page.Range.From, page.Range.To));
        // With Today as the period, the fourth figure falls to zero.
        Assert.Equal(Money(0, loc), page.Kpis[3].Value);

        page.FromDate = new DateTime(2025, 6, 13);
        // Editing a date by hand switches the preset to Custom and reloads the figures.
        Assert.Equal(PeriodPreset.Custom, page.SelectedPreset?.Preset);
        Assert.Equal(Money(35_000, loc), page.Kpis[3].Value);

        string? opened = null;
        page.NavigateRequested += (_, key) => opened = key;
        page.OpenCommand.Execute("debts");
        Assert.Equal("debts", opened);
    }

    [Fact]
    public async Task A_captain_lists_and_adds_debts_but_cannot_edit_delete_or_open_the_books()
    {
        var captain = As("captain");
        var debts = await Opened(new DebtsViewModel(DemoApi(), captain, Loc()));
        var ledger = await Opened(new LedgerViewModel(DemoApi(), captain, Loc(), Clock, LedgerKind.Sales));
        var cash = await Opened(new CashSummaryViewModel(DemoApi(), captain, Loc(), Clock));

        Assert.True(debts.CanAdd);
        Assert.All(debts.Rows, r => Assert.False(r.CanEdit || r.CanDelete));
        Assert.True(debts.Rows.Single(r => r.Id == 101).CanPay);
        // The captain may not open the books, so the ledger loads no rows yet does not report
        // itself as empty.
        Assert.Equal((true, 0, false), (ledger.IsNotAllowed, ledger.Rows.Count, ledger.IsEmpty));
        Assert.True(cash.IsNotAllowed);
        Assert.False(cash.HasSummary);
    }
}
