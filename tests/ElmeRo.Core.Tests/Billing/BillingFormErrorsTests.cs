/*
 * Drives the payment form and the v2 subscription form with one faulty field per row, and checks
 * which single error the form reports. The payment form is built directly and only validated. The
 * subscription form is reached through the subscriptions page and saved, so a row with no expected
 * error must also reach the create call.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.Demo;
using ElmeRo.Core.Localization;
using ElmeRo.Core.ViewModels.Billing;

namespace ElmeRo.Core.Tests.Billing;

/// <summary>The payment and discount error paths of the billing forms.</summary>
public class BillingFormErrorsTests
{
    /// <summary>
    /// Passed into the payment form as its today, so the one-day-ahead row is refused whatever the
    /// machine clock says.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 5, 10);

    /// <summary>
    /// The reference is padded with a space on each side, so the passing 80-character row shows
    /// that the length limit ignores the padding. The same row shows Arabic-Indic digits are read
    /// as 15000.
    /// </summary>
    [Theory]
    [InlineData("0", 0, 0, "amount")]
    [InlineData("abc", 0, 0, "amount")]
    [InlineData("15001", 0, 0, "amount")]
    [InlineData("15000", 1, 0, "date")]
    [InlineData("15000", 0, 81, "reference")]
    [InlineData("١٥٠٠٠", 0, 80, null)]
    public void A_payment_is_a_whole_amount_up_to_the_balance_paid_by_today(string amount, int daysAhead, int referenceLength, string? error)
    {
        // The two trailing delegates do nothing, so only the form's own validation result and
        // error properties are observed.
        var form = new PaymentFormViewModel(new DemoElmeRoApi(), new Localizer(Localizer.English), DemoElmeRoApi.DemoInvoice(91), Today, _ => { }, () => { })
        {
            Amount = amount,
            PaidAt = Today.AddDays(daysAhead).ToDateTime(TimeOnly.MinValue),
            Reference = " " + new string('r', referenceLength) + " ",
        };
        Assert.Equal(error is null, form.Validate());
        // The chained test names only the first error in the order amount, date, reference, so a
        // "date" row also proves the amount was accepted.
        Assert.Equal(error, form.AmountError is not null ? "amount" : form.DateError is not null ? "date" : form.ReferenceError is not null ? "reference" : null);
    }

    /// <summary>
    /// With a 5000 discount, a payment of 30000 passes and 30001 fails, so the pay-now cap is the
    /// billed total after the discount.
    /// </summary>
    [Theory]
    [InlineData("", "40000", "", "discount")]
    [InlineData("", "abc", "", "discount")]
    [InlineData("x", "", "", "price")]
    [InlineData("", "5000", "30001", "payNow")]
    [InlineData("", "5000", "30000", null)]
    public async Task The_v2_subscription_form_refuses_a_bad_price_a_discount_over_it_and_a_payment_over_the_total(
        string price, string discount, string paid, string? error)
    {
        var world = await BillingWorld.SignedIn(ApiFlavor.V2);
        var page = await world.Subscriptions();
        page.AddCommand.Execute(null);
        var form = (SubscriptionFormViewModel)page.Dialog!;
        form.Player.Selected = form.Player.Options[0];
        form.Card = form.Cards[0];
        (form.Price, form.Discount, form.PayNow.Amount) = (price, discount, paid);

        await form.SaveCommand.ExecuteAsync(null);

        Assert.Equal(error, form.DiscountError is not null ? "discount" : form.PriceError is not null ? "price" : form.PayNow.AmountError is not null ? "payNow" : null);
        // Counting create calls shows that a refused form never reaches the API and a valid one
        // saves exactly once.
        Assert.Equal(error is null ? 1 : 0, world.Spy.Count("CreateSubscriptionV2Async"));
    }
}
