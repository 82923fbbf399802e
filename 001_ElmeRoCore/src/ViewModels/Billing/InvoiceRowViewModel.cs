/*
 * Flattens one Invoice into display strings, a status badge and an owed flag for a billing list
 * row; every value is computed once in the constructor, so the properties never change afterwards.
 */
using ElmeRo.Core.Billing;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using System.Windows.Input;

namespace ElmeRo.Core.ViewModels.Billing;
public sealed class InvoiceRowViewModel
{
    public InvoiceRowViewModel(ILocalizer loc, Invoice i, ICommand? open = null)
    {
        OpenCommand = open;
        Id          = i.Id;
        // Unnumbered invoices fall back to the id, so Id 42 shows as "#42".
        Number    = i.Number ?? $"#{i.Id}";
        PlayerName = i.Player?.Name ?? "—";
        PlayerPhone = i.Player?.Phone;
        Kind      = BillingMath.KindLabel(i.Kind, loc);
        // The dash appears only when both dates are missing; a single missing end still goes
        // through FormatDay.
        Period    = i.PeriodStart is null && i.PeriodEnd is null
                    ? "—" : BillingMath.FormatDay(i.PeriodStart) + " → " + BillingMath.FormatDay(i.PeriodEnd);
        Total     = BillingMath.Money(i.Total, loc);
        Paid      = BillingMath.Money(i.PaidAmount, loc);
        Balance   = BillingMath.Money(i.Balance, loc);
        // A null balance counts as zero and a void invoice is never owed, so balance 50 with
        // status "void" gives false.
        IsOwed    = (i.Balance ?? 0m) > 0m && i.Status != "void";
        Status    = new Badge(BillingMath.StatusLabel(i.Status, loc), BillingMath.InvoiceStatusTone(i.Status));
        Issued    = BillingMath.FormatDateTime(i.IssuedAt);
    }
    public int     Id         { get; }
    public string  Number     { get; }
    public string  PlayerName { get; }
    public string? PlayerPhone { get; }
    public string  Kind       { get; }
    public string  Period     { get; }
    public string  Total      { get; }
    public string  Paid       { get; }
    public string  Balance    { get; }
    public bool    IsOwed     { get; }
    public Badge   Status     { get; }
    public string  Issued     { get; }
    public ICommand? OpenCommand { get; }
}
