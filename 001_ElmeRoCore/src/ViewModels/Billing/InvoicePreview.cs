/*
 * Builds the read-only invoice summary from amounts that are already computed. It clamps the
 * paid-now sum, chooses which money rows to show and pairs them with a status badge from
 * BillingMath.
 */
using ElmeRo.Core.Billing;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Billing;

/// <summary>
/// The invoice status and its money rows (subtotal, discount, total, paid
/// now, balance), as a pure function of the total and the payment.
/// </summary>
public sealed record InvoicePreview(Badge Status, IReadOnlyList<InfoRow> Rows)
{
    public static InvoicePreview Build(ILocalizer loc,
        long subtotal, long discount, long total, PayNow? payNow)
    {
        // A missing pay-now counts as 0, and the sum is capped at the total, or at 0 when the
        // total is negative; with a total of 500 and 700 entered, 500 is shown as paid.
        var paid = Math.Min(BillingMath.PayNowAmount(payNow, total) ?? 0, Math.Max(total, 0));
        var status = BillingMath.ExpectedStatus(payNow, total);

        var rows = new List<InfoRow>();

        if (subtotal != total)
        {
            rows.Add(new InfoRow(loc["Billing_Field_Subtotal"],
                BillingMath.Money(subtotal, loc), false, false));
        }

        if (discount > 0)
        {
            rows.Add(new InfoRow(loc["Billing_Field_Discount"],
                "− " + BillingMath.Money(discount, loc), false, false));
        }

        rows.Add(new InfoRow(loc["Billing_Field_Total"], BillingMath.Money(total, loc), false, true));
        rows.Add(new InfoRow(loc["Billing_Field_PaidNow"], BillingMath.Money(paid, loc), false, false));

        // The balance is clamped at 0, so a total of 500 with 200 paid gives a red balance of 300,
        // while a settled invoice shows 0 with no colour.
        var balance = Math.Max(0, total - paid);
        rows.Add(new InfoRow(loc["Billing_Field_Balance"], BillingMath.Money(balance, loc), false,
            true, balance > 0 ? "Red" : null));

        return new InvoicePreview(new Badge(BillingMath.StatusLabel(status, loc),
            BillingMath.InvoiceStatusTone(status)), rows);
    }
}
