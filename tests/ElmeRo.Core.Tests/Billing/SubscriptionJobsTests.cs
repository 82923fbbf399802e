/*
 * Exercises the subscriptions page on the demo API under both flavours: paging, filters and queue
 * tabs, adding, renewing, editing, deleting with a refusal, and printing a receipt. Commands run
 * as a user would run them. Each check reads the spy's recorded call, the dialog left open and the
 * page's notice.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.Billing;
using ElmeRo.Core.ViewModels.Billing;

namespace ElmeRo.Core.Tests.Billing;

/// <summary>The subscriptions page (PageFactory's "subscriptions") on the demo API, legacy and v2.</summary>
public class SubscriptionJobsTests
{
    private static IReadOnlyDictionary<string, object?> Body(object? arg) => (IReadOnlyDictionary<string, object?>)arg!;

    [Fact]
    public async Task The_list_filters_pages_and_switches_queues()
    {
        var world = await BillingWorld.SignedIn(ApiFlavor.Legacy);
        var page = await world.Subscriptions();

        // Six rows are shown of 132 in total, so the pager has further pages.
        Assert.Equal((6, 132), (page.Rows.Count, page.Pager.Total));

        await page.Pager.NextCommand.ExecuteAsync(null);
        Assert.Equal(2, ((LegacySubscriptionQuery)world.Spy.Last("GetSubscriptionsLegacyAsync")[0]!).Page);

        // A status filter sends the query back to page 1 with IsActive true.
        page.StatusFilter = page.StatusFilters[1];
        var filtered = (LegacySubscriptionQuery)world.Spy.Last("GetSubscriptionsLegacyAsync")[0]!;
        Assert.Equal((1, true), (filtered.Page, filtered.IsActive));
        Assert.Equal(1, page.ActiveFilterCount);

        // The expiring tab sorts by expiry, keeps only active subscriptions and asks for a
        // comma-joined list of seven dates starting today. The status filter no longer counts.
        page.Tabs[1].IsSelected = true;
        var expiring = (LegacySubscriptionQuery)world.Spy.Last("GetSubscriptionsLegacyAsync")[0]!;
        Assert.Equal(("expair_date", true), (expiring.Sort, expiring.IsActive));
        Assert.StartsWith(BillingWorld.Today + ",", expiring.ExpairDate);
        Assert.Equal(7, expiring.ExpairDate!.Split(',').Length);
        Assert.Equal(0, page.ActiveFilterCount);

        // The third tab swaps the list for expired players, each offering renewal.
        page.Tabs[2].IsSelected = true;
        Assert.True(page.ShowExpiredPlayers);
        Assert.Empty(page.Rows);
        Assert.Equal(4, page.ExpiredRows.Count);
        Assert.True(page.ExpiredRows[0].ShowRenew);
    }

    [Fact]
    public async Task Adding_a_subscription_asks_for_the_fields_and_posts_the_chosen_start()
    {
        var world = await BillingWorld.SignedIn(ApiFlavor.Legacy);
        var page = await world.Subscriptions();

        page.AddCommand.Execute(null);
        var form = Assert.IsType<SubscriptionFormViewModel>(page.Dialog);
        Assert.Equal(3, form.Cards.Count);
        Assert.Equal(6, form.Player.Options.Count);
        // Choosing a Date start makes the date required alongside player and card.
        form.StartModes.Single(c => c.Key == nameof(StartMode.Date)).IsSelected = true;

        // Saving the empty form flags all three and sends nothing.
        await form.SaveCommand.ExecuteAsync(null);
        Assert.NotNull(form.PlayerError);
        Assert.NotNull(form.CardError);
        Assert.NotNull(form.DateError);
        Assert.Equal(0, world.Spy.Count("SaveSubscriptionLegacyAsync"));

        form.Player.Selected = form.Player.Options[0];
        form.Card = form.Cards[1];
        form.FromDate = new DateTime(2026, 7, 1);
        await form.SaveCommand.ExecuteAsync(null);

        var call = world.Spy.Last("SaveSubscriptionLegacyAsync");
        // A chosen date picks the new-date endpoint, and from_date carries a midnight time.
        Assert.Equal("add/by/new-date/subscription", call[0]);
        var body = Body(call[1]);
        Assert.Equal((100, 2, "2026-07-01 00:00:00", 1), (body["player_id"], body["card_id"], body["from_date"], body["is_active"]));
        Assert.Null(page.Dialog);
        Assert.Equal(world.Loc["Common_Done_Create"], page.Notice);
    }

    [Fact]
    public async Task Renewing_on_v2_starts_after_the_last_one_and_records_the_first_payment()
    {
        var world = await BillingWorld.SignedIn(ApiFlavor.V2);
        var page = await world.Subscriptions();

        // Renewing Rows[1] starts from the last subscription, with its card preselected.
        page.RenewCommand.Execute(page.Rows[1]);
        var form = Assert.IsType<SubscriptionFormViewModel>(page.Dialog);
        Assert.Equal(StartMode.Last, form.StartMode);
        Assert.Equal(2, form.Card?.Id);

        form.Discount = "5000";
        // 90000 is over the allowed payment after the 5000 discount, so saving is refused without
        // a call.
        form.PayNow.Amount = "90000";
        await form.SaveCommand.ExecuteAsync(null);
        Assert.NotNull(form.PayNow.AmountError);
        Assert.Equal(0, world.Spy.Count("RenewSubscriptionV2Async"));

        form.PayNow.Amount = "40000";
        Assert.Equal("Orange", form.Preview?.Status.Tone);
        await form.SaveCommand.ExecuteAsync(null);

        var call = world.Spy.Last("RenewSubscriptionV2Async");
        Assert.Equal(8, call[0]);
        var body = Body(call[1]);
        // The renewal of id 8 sends from_last without a start_date, the discount as a long and a
        // cash payment of 40000.
        Assert.Equal(("from_last", 2, 5000L), (body["mode"], body["card_id"], body["discount"]));
        Assert.False(body.ContainsKey("start_date"));
        var payment = Body(body["payment"]);
        Assert.Equal((40000L, "cash"), (payment["amount"], payment["method"]));
        // The notice names the invoice the renewal produced.
        Assert.Equal(world.Loc.Format("Subs_SavedWithInvoice", "PG-2026-000090"), page.Notice);
    }

    [Fact]
    public async Task Editing_a_legacy_subscription_sends_the_changed_activation_only()
    {
        var world = await BillingWorld.SignedIn(ApiFlavor.Legacy);
        var page = await world.Subscriptions();

        page.EditCommand.Execute(page.Rows[4]);
        var form = Assert.IsType<SubscriptionFormViewModel>(page.Dialog);
        Assert.False(form.IsActive);
        form.IsActive = true;
        // Switching activation on shows the hint before saving.
        Assert.True(form.ShowActivateHint);
        await form.SaveCommand.ExecuteAsync(null);

        var call = world.Spy.Last("UpdateSubscriptionLegacyAsync");
        Assert.Equal(57704, call[0]);
        // The update body carries only the card, the activation and the two messaging flags, with
        // activation sent as 1.
        Assert.Equal(["card_id", "is_active", "is_sms", "is_whatsapp"], Body(call[1]).Keys.Order());
        Assert.Equal(1, Body(call[1])["is_active"]);
        Assert.Equal(world.Loc["Common_Done_Update"], page.Notice);
    }

    [Fact]
    public async Task Deleting_asks_first_and_keeps_the_dialog_with_the_reason_when_refused()
    {
        var world = await BillingWorld.SignedIn(ApiFlavor.Legacy);
        var page = await world.Subscriptions();

        page.DeleteCommand.Execute(page.Rows[0]);
        // Cancelling closes the dialog without any delete call.
        Assert.IsType<ConfirmDialogViewModel>(page.Dialog).CancelCommand.Execute(null);
        Assert.Null(page.Dialog);
        Assert.Equal(0, world.Spy.Count("DeleteSubscriptionLegacyAsync"));

        // The spy now throws a 409 with a has_payments code before the call reaches the demo API.
        world.Spy.Fail["DeleteSubscriptionLegacyAsync"] = new ApiException(ApiErrorKind.Conflict, 409) { Code = "has_payments" };
        page.DeleteCommand.Execute(page.Rows[0]);
        var confirm = Assert.IsType<ConfirmDialogViewModel>(page.Dialog);
        await confirm.ConfirmCommand.ExecuteAsync(null);
        // A refused delete keeps the same dialog open and shows the localized text for that code.
        Assert.Same(confirm, page.Dialog);
        Assert.Equal(world.Loc["Billing_ErrorCode_has_payments"], confirm.Error);

        world.Spy.Fail.Clear();
        // Confirming again on the same dialog deletes subscription 57700 and closes the dialog.
        await confirm.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(57700, world.Spy.Last("DeleteSubscriptionLegacyAsync")[0]);
        Assert.Null(page.Dialog);
        Assert.Equal(world.Loc["Common_Done_Delete"], page.Notice);
    }

    [Fact]
    public async Task A_receipt_prints_locally_on_legacy_and_opens_the_invoice_pdf_on_v2()
    {
        var legacy = await BillingWorld.SignedIn(ApiFlavor.Legacy);
        var page = await legacy.Subscriptions();
        await page.PrintReceiptCommand.ExecuteAsync(page.Rows[0]);

        var receipt = Assert.Single(legacy.Docs.Printed);
        // Legacy prints locally: the receipt is named from the id padded to six digits and uses 80
        // mm receipt paper. Its third block holds the rows, one of them a strong 35,000 amount.
        Assert.Equal(("SUB-057700", PaperKind.Receipt80), (receipt.Name, receipt.Paper));
        var rows = Assert.IsType<PrintRows>(receipt.Blocks[2]).Rows;
        Assert.Contains(rows, r => r.Value == "35,000 " + legacy.Loc["Currency"] && r.Strong);

        var v2 = await BillingWorld.SignedIn(ApiFlavor.V2);
        var v2Page = await v2.Subscriptions();
        await v2Page.PrintReceiptCommand.ExecuteAsync(v2Page.Rows[0]);
        // V2 instead fetches invoice 90's PDF in English and opens it; nothing is printed.
        Assert.Equal(new object?[] { 90, "en", true }, v2.Spy.Last("GetInvoicePdfAsync")[..3]);
        Assert.Equal(["PG-2026-000090-receipt-en.pdf"], v2.Docs.Opened);
        Assert.Empty(v2.Docs.Printed);
    }
}
