/*
 * Exercises the v2 invoices page on the demo API: listing and filtering, exporting, the invoice
 * detail, recording and voiding payments, voiding an invoice and issuing a manual invoice. Each
 * test reads the request the page sent from the spy's recorded arguments, then checks the page
 * state afterwards; a legacy session gets a page that refuses to load.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.ViewModels.Billing;

namespace ElmeRo.Core.Tests.Billing;

/// <summary>The invoices page (PageFactory's "invoices", v2 only), its detail and its dialogs.</summary>
public class InvoiceJobsTests
{
    /// <summary>
    /// Casts a recorded argument to the request body's field map, so fields can be read by name.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> Body(object? arg) => (IReadOnlyDictionary<string, object?>)arg!;

    [Fact]
    public async Task The_list_filters_by_status_and_an_admin_exports_the_same_filter()
    {
        var world = await BillingWorld.SignedIn(ApiFlavor.V2);
        var page = await world.Invoices();

        Assert.Equal(6, page.Rows.Count);
        // The first tile shows the sum with thousands separators and the localized currency word
        // after it.
        Assert.Equal("1,440,000 " + world.Loc["Currency"], page.Tiles[0].Value);

        page.StatusChips.Single(s => s.Key == "unpaid").IsSelected = true;
        page.Kind = page.Kinds[5];
        // Both the chip and the kind reload the list, so the last recorded query holds both
        // filters, the default newest-issued-first sort and page 1.
        var query = (InvoiceQuery)world.Spy.Last("GetInvoicesAsync")[0]!;
        Assert.Equal(("unpaid", "manual", "-issued_at", 1), (query.Status, query.Kind, query.Sort, query.Page));
        // Only one active filter is counted, although a status and a kind are both set.
        Assert.Equal(1, page.ActiveFilterCount);

        await page.ExportCommand.ExecuteAsync(null);
        // The export reuses a query equal to the list's, and the saved file is named with the
        // local date.
        Assert.Equal(query, world.Spy.Last("ExportInvoicesCsvAsync")[0]);
        Assert.Equal([$"invoices-{BillingWorld.Today}.csv"], world.Docs.Saved);

        var legacy = await (await BillingWorld.SignedIn(ApiFlavor.Legacy)).Invoices();
        // On legacy the page is not allowed and loads no rows.
        Assert.False(legacy.IsAllowed);
        Assert.Empty(legacy.Rows);
    }

    [Fact]
    public async Task The_detail_shows_lines_and_payments_and_records_a_payment_up_to_the_balance()
    {
        var world = await BillingWorld.SignedIn(ApiFlavor.V2);
        var page = await world.Invoices();
        // Rows[1] is invoice 91, which has one line, one live payment and one voided payment.
        page.OpenCommand.Execute(page.Rows[1]);
        var detail = page.Detail!;

        Assert.Single(detail.Items);
        Assert.Equal([false, true], detail.Payments.Select(p => p.IsVoid));
        Assert.True(detail.CanRecordPayment);
        // A live payment blocks voiding the invoice, and the hint is shown instead.
        Assert.False(detail.CanVoidInvoice);
        Assert.True(detail.ShowVoidHint);

        detail.RecordPaymentCommand.Execute(null);
        var form = Assert.IsType<PaymentFormViewModel>(detail.Dialog);
        // The amount is prefilled with 15000; one more is refused before any API call.
        Assert.Equal("15000", form.Amount);
        form.Amount = "15001";
        await form.SaveCommand.ExecuteAsync(null);
        Assert.NotNull(form.AmountError);
        Assert.Equal(0, world.Spy.Count("RecordPaymentAsync"));

        form.Amount = "15000";
        form.Reference = " R-9 ";
        await form.SaveCommand.ExecuteAsync(null);
        var call = world.Spy.Last("RecordPaymentAsync");
        Assert.Equal(91, call[0]);
        // The method defaults to cash, and the reference goes out trimmed.
        Assert.Equal((15000L, "cash", "R-9"), (Body(call[1])["amount"], Body(call[1])["method"], Body(call[1])["reference"]));
        Assert.Null(detail.Dialog);
        Assert.Equal(world.Loc["Billing_Payments_Recorded"], detail.Notice);

        detail.BackCommand.Execute(null);
        Assert.Null(page.Detail);
    }

    [Fact]
    public async Task Voiding_needs_a_reason_and_only_live_payments_or_paymentless_invoices_offer_it()
    {
        var world = await BillingWorld.SignedIn(ApiFlavor.V2);
        var page = await world.Invoices();
        page.OpenInvoice(91);
        var detail = page.Detail!;
        // The already voided payment cannot be voided again.
        Assert.False(detail.Payments[1].CanVoid);

        detail.VoidPaymentCommand.Execute(detail.Payments[0]);
        var dialog = Assert.IsType<ReasonDialogViewModel>(detail.Dialog);
        // An empty reason keeps the dialog open and makes no call.
        await dialog.ConfirmCommand.ExecuteAsync(null);
        Assert.NotNull(dialog.ReasonError);
        Assert.Equal(0, world.Spy.Count("VoidPaymentAsync"));

        dialog.Reason = "  duplicate ";
        await dialog.ConfirmCommand.ExecuteAsync(null);
        // The reason is trimmed; only the first three arguments are compared.
        Assert.Equal(new object?[] { 91, 5, "duplicate" }, world.Spy.Last("VoidPaymentAsync")[..3]);
        Assert.Equal(world.Loc["Billing_Payments_Voided"], detail.Notice);

        page.OpenInvoice(92);
        var unpaid = page.Detail!;
        // Invoice 92 has no live payment, so it can be voided. Its reason dialog shows no
        // checkbox, and the third argument goes as false.
        Assert.True(unpaid.CanVoidInvoice);
        unpaid.VoidInvoiceCommand.Execute(null);
        var voiding = Assert.IsType<ReasonDialogViewModel>(unpaid.Dialog);
        Assert.False(voiding.HasCheckbox);
        voiding.Reason = "wrong player";
        await voiding.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(new object?[] { 92, "wrong player", false }, world.Spy.Last("VoidInvoiceAsync")[..3]);
    }

    [Fact]
    public async Task A_manual_invoice_checks_its_lines_and_discount_then_opens_the_issued_invoice()
    {
        var world = await BillingWorld.SignedIn(ApiFlavor.V2);
        var page = await world.Invoices();
        page.NewInvoiceCommand.Execute(null);
        var form = Assert.IsType<ManualInvoiceFormViewModel>(page.Dialog);

        // An empty form flags the player and the first line's description and unit price at once.
        await form.SaveCommand.ExecuteAsync(null);
        Assert.NotNull(form.PlayerError);
        Assert.NotNull(form.Lines[0].DescriptionError);
        Assert.NotNull(form.Lines[0].UnitPriceError);

        form.Player.Selected = form.Player.Options[2];
        (form.Lines[0].Description, form.Lines[0].Quantity, form.Lines[0].UnitPrice) = ("Towel", "2", "5000");
        // The second line leaves its quantity untouched and still counts 1000, so the subtotal is
        // 2×5000 + 1000 = 11000.
        form.AddLineCommand.Execute(null);
        (form.Lines[1].Description, form.Lines[1].UnitPrice) = ("Water", "1000");
        // A 12000 discount is above that 11000 subtotal, so saving is refused.
        form.Discount = "12000";
        await form.SaveCommand.ExecuteAsync(null);
        Assert.NotNull(form.DiscountError);
        Assert.Equal(0, world.Spy.Count("CreateInvoiceAsync"));

        form.Discount = "1000";
        // Totals read as subtotal, discount and total: 11000, 1000 and 10000.
        Assert.Equal((11000L, 1000L, 10000L), form.Totals);
        await form.SaveCommand.ExecuteAsync(null);
        var body = Body(world.Spy.Last("CreateInvoiceAsync")[0]);
        Assert.Equal((102, 1000L), (body["player_id"], body["discount"]));
        Assert.Equal(2, ((System.Collections.ICollection)body["items"]!).Count);
        // No payment part is sent for this manual invoice.
        Assert.False(body.ContainsKey("payment"));
        Assert.Null(page.Dialog);
        Assert.Equal(world.Loc.Format("Billing_Invoices_Issued", "PG-2026-000092"), page.Notice);
        // After issuing, the page closes the form, names the new invoice number in its notice and
        // opens the new invoice's detail.
        Assert.Equal(92, page.Detail?.Id);
    }
}
