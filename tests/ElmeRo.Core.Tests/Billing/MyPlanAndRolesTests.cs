/*
 * Drives the billing view models through a signed-in BillingWorld for either API flavor. It checks
 * what the My plan page, the subscriptions page and the invoices page show or allow, and it checks
 * the role table in BillingAccess on its own. Each async test signs in first and then builds pages
 * through the world, whose Docs, Spy and Session record the side effects the assertions read.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Billing;
using ElmeRo.Core.ViewModels.Billing;

namespace ElmeRo.Core.Tests.Billing;

/// <summary>My plan (PageFactory's "mySubscription") and the role gates BillingAccess sets.</summary>
public class MyPlanAndRolesTests
{
    [Fact]
    public async Task My_plan_on_v2_shows_the_plan_the_soon_banner_history_and_opens_an_invoice_pdf()
    {
        var world = await BillingWorld.SignedIn(ApiFlavor.V2);
        var page = await world.MyPlan();

        Assert.Equal("Yearly", page.PlanName);
        Assert.Equal(4, page.Tiles.Count);
        // The banner is compared as a pair of localized text and tone, so a change to the message
        // key, its day argument or the colour fails here.
        Assert.Equal((world.Loc.Format("MyPlan_Banner_soon", "10"), "Orange"), (page.Banner, page.BannerTone));
        Assert.Equal(2, page.History.Count);
        Assert.Equal([false, true], page.Invoices.Select(i => i.IsOwed));

        // The PDF command receives the second invoice's English argument. The opened list must
        // then hold exactly that one file name.
        await page.PdfCommand.ExecuteAsync(page.Invoices[1].EnglishArg);
        Assert.Equal(["MC-2026-000061-en.pdf"], world.Docs.Opened);
    }

    [Fact]
    public async Task My_plan_on_legacy_takes_the_current_record_and_pages_the_history()
    {
        var world = await BillingWorld.SignedIn(ApiFlavor.Legacy);
        var page = await world.MyPlan();

        Assert.Equal(("Yearly", "Teal"), (page.PlanName, page.PlanStatus?.Tone));
        Assert.Null(page.Banner);
        Assert.Equal(["Teal", "Red"], page.History.Select(h => h.Status.Tone));
        // The spy keeps each call's arguments, and only the first two of the last
        // GetMyGymSubscriptionsAsync call are compared here: 1 and 25.
        Assert.Equal(new object?[] { 1, 25 }, world.Spy.Last("GetMyGymSubscriptionsAsync")[..2]);
    }

    [Fact]
    public async Task A_captain_on_v2_adds_edits_and_deletes_subscriptions_and_takes_payments_but_neither_voids_nor_exports_and_sees_no_plan()
    {
        var world = await BillingWorld.SignedIn(ApiFlavor.V2, rule: "captain");
        Assert.Equal(Role.Captain, world.Session.Current?.Role);

        var subs = await world.Subscriptions();
        Assert.Equal((true, true), (subs.CanManage, subs.CanModify));
        subs.EditCommand.Execute(subs.Rows[0]);
        Assert.IsType<SubscriptionFormViewModel>(subs.Dialog);
        subs.DeleteCommand.Execute(subs.Rows[0]);
        Assert.IsType<ConfirmDialogViewModel>(subs.Dialog);
        subs.AddCommand.Execute(null);
        Assert.IsType<SubscriptionFormViewModel>(subs.Dialog);

        var invoices = await world.Invoices();
        Assert.Equal((true, false), (invoices.CanIssue, invoices.CanExport));
        // Export still runs for a role that cannot export, and the empty Saved list shows that
        // nothing is written.
        await invoices.ExportCommand.ExecuteAsync(null);
        Assert.Empty(world.Docs.Saved);
        invoices.OpenInvoice(92);
        Assert.Equal((true, false), (invoices.Detail!.CanRecordPayment, invoices.Detail.CanVoidInvoice));

        var plan = await world.MyPlan();
        Assert.False(plan.IsAllowed);
        // A zero call count shows that the My plan page is refused before any billing request goes
        // out.
        Assert.Equal(0, world.Spy.Count("GetMyGymBillingAsync"));
    }

    [Theory]
    [InlineData(Role.Dev, true, true)]
    [InlineData(Role.Admin, true, true)]
    [InlineData(Role.Captain, false, true)]
    [InlineData(Role.Player, false, false)]
    [InlineData(null, false, false)]
    public void Billing_access_by_role(Role? role, bool admin, bool staff)
    {
        // Adding a subscription follows the admin column, while editing or deleting follows the
        // staff column, so a captain gets false and then true.
        Assert.Equal(admin, BillingAccess.CanModifySubscriptions(role, adding: true));
        Assert.Equal(staff, BillingAccess.CanModifySubscriptions(role, adding: false));
        Assert.Equal(staff, BillingAccess.CanTakePayments(role));
        Assert.Equal(admin, BillingAccess.CanVoid(role));
        Assert.Equal(admin, BillingAccess.CanExportInvoices(role));
        Assert.Equal(admin, BillingAccess.CanSeeMyPlan(role));
    }
}
