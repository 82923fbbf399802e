/*
 * Builds display-ready picker options and payment rows for billing screens, formatting money and
 * labels through BillingMath and an ILocalizer. The PickerOption factories turn player and card
 * options into labelled entries while keeping the raw phone, price, days and name. MethodChoices
 * numbers the payment methods by position, and PaymentRowViewModel works out every display value
 * once, in its constructor.
 */
using System.Collections.ObjectModel;
using ElmeRo.Core.Billing;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Billing;

/// <summary>An id + label; ToString() is the label so a Picker displays it.</summary>
public sealed record PickerOption(int Id, string Label, string? Phone = null,
    decimal? Price = null, int? Days = null, string? Name = null)
{
    public override string ToString() => Label;

    /// <summary>
    /// The label is "Name — Phone" when a phone is set, otherwise the name, otherwise "#Id"; for
    /// example, Id 7 with no name and no phone gives "#7".
    /// </summary>
    public static PickerOption Player(PlayerOption p) =>
        new(p.Id, !string.IsNullOrWhiteSpace(p.Phone) ? $"{p.Name} — {p.Phone}" : (p.Name ?? $"#{p.Id}"),
            p.Phone, null, null, p.Name);

    public static PickerOption Card(CardOption c, ILocalizer loc)
    {
        // The parts are joined with " · ", so a card with a name, days and a price reads as name ·
        // days · money.
        var parts = new List<string> { c.Name ?? loc.Format("Cards_Fallback", c.Id) };
        if (c.Days is { } d) parts.Add(loc.Format("Subs_DaysCount", d));
        if (c.Price is { } pr) parts.Add(BillingMath.Money(pr, loc));
        return new PickerOption(c.Id, string.Join(" · ", parts), null, c.Price, c.Days, c.Name);
    }
}

public static class MethodChoices
{
    /// <summary>
    /// Each Id is the method's index in PaymentMethods and Name holds the raw method, so turning an
    /// Id back into a method depends on that list keeping its order.
    /// </summary>
    public static ObservableCollection<PickerOption> Create(ILocalizer loc) =>
        new(BillingMath.PaymentMethods.Select((m, i) => new PickerOption(i, BillingMath.MethodLabel(m, loc), null, null, null, m)));
}

/// <summary>One editable invoice line. Text inputs are strings.</summary>
public sealed record InvoiceItemRow(string Description, string Quantity, string UnitPrice, string Total);

/// <summary>A payment row in the details panel, with the voided state and void-reason display.</summary>
public sealed class PaymentRowViewModel
{
    public PaymentRowViewModel(ILocalizer loc, InvoicePayment p, bool canVoid)
    {
        Id = p.Id;
        Amount = BillingMath.Money(p.Amount, loc);
        // A null amount counts as 0 so totals can still be summed.
        AmountValue = p.Amount ?? 0m;
        Method = BillingMath.MethodLabel(p.Method, loc);
        IsVoid = !string.IsNullOrEmpty(p.VoidedAt);

        var meta = new List<string> { BillingMath.FormatDateTime(p.PaidAt) };
        if (!string.IsNullOrWhiteSpace(p.ReceivedBy?.Name)) meta.Add(p.ReceivedBy!.Name!);
        if (!string.IsNullOrWhiteSpace(p.Reference)) meta.Add(p.Reference!);
        Meta = string.Join(" · ", meta);

        // The reason is shown only for voided payments whose reason is not blank.
        VoidReason = IsVoid && !string.IsNullOrWhiteSpace(p.VoidReason)
            ? loc.Format("Billing_Payments_VoidReason", p.VoidReason) : null;
        // A voided payment can never be voided again.
        CanVoid = canVoid && !IsVoid;
        VoidText = loc["Billing_Payments_Void"];
    }

    public int Id { get; }
    public string Amount { get; }
    public decimal AmountValue { get; }
    public string Method { get; }
    public bool IsVoid { get; }
    public string VoidText { get; }
    public string Meta { get; }
    public string? VoidReason { get; }
    public bool HasVoidReason => VoidReason != null;
    public bool CanVoid { get; }
}
