/*
 * Turns one debt into a display row whose amounts, status and money texts are computed once in the
 * constructor from DebtMath and Formatters, so a changed debt needs a new row. The debt's hand
 * payments become PaymentLine records sorted newest first, and a missing payment list gives an
 * empty log. The pay, edit and delete flags come from the caller, but paying is also shut off once
 * nothing remains. Only IsExpanded changes after construction, flipped by the toggle command to
 * show or hide the payment log.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Finance;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.ViewModels.Finance;

/// <summary>One hand-paid entry: the price before, the amount paid and the price after.</summary>
public sealed record PaymentLine(string Date, string Amount, string Before, string After, string Notes);

/// <summary>One row per debt, with its amounts, status, allowed actions and the expandable
/// payment log.</summary>
public sealed partial class DebtRowViewModel : ObservableObject
{
    public DebtRowViewModel(Debt debt, ILocalizer loc, bool canPay, bool canEdit, bool canDelete)
    {
        Debt = debt;
        Remaining = DebtMath.Remaining(debt);
        Status = DebtMath.Status(debt);
        TotalText = Formatters.Money(DebtMath.Total(debt), loc);
        PaidText = Formatters.Money(DebtMath.Paid(debt), loc);
        RemainingText = Formatters.Money(Remaining, loc);
        // The localization key is built from the status enum name, so each DebtStatus value needs
        // a matching Fin_Debts_Status_ entry.
        StatusText = loc[$"Fin_Debts_Status_{Status}"];
        // The caller's permission alone is not enough: with Remaining at 0 (or below) CanPay is
        // false even when canPay is true.
        CanPay = canPay && Remaining > 0;
        CanEdit = canEdit;
        CanDelete = canDelete;
        // Newest date first (ordinal compare), ties by id descending.
        Payments = (debt.HandPay ?? [])
            .OrderByDescending(p => DebtMath.DateOnly(p.CreatedAt), StringComparer.Ordinal)
            .ThenByDescending(p => p.Id)
            .Select(p => new PaymentLine(
                DebtMath.DateOnly(p.CreatedAt),
                Formatters.Money(p.Price, loc),
                Formatters.Money(p.OldPrice, loc),
                Formatters.Money(p.CurrentPrice, loc),
                string.IsNullOrWhiteSpace(p.Details) ? loc["Dash"] : p.Details!))
            .ToList();
    }

    public Debt Debt { get; }
    public int Id => Debt.Id;
    /// <summary>
    /// Falls back to "#" plus the player id when the player object is not loaded, and to an empty
    /// string when there is no id either.
    /// </summary>
    public string PlayerName => Debt.Player?.Name ?? (Debt.PlayerId is { } pid ? "#" + pid : "");
    public string? PlayerPhone => Debt.Player?.Phone;
    /// <summary>
    /// Uses a literal dash here, while blank payment notes use the localized "Dash" string.
    /// </summary>
    public string Details => !string.IsNullOrWhiteSpace(Debt.Details) ? Debt.Details! : "—";
    public string TotalText { get; }
    public string PaidText { get; }
    public decimal Remaining { get; }
    public string RemainingText { get; }
    /// <summary>"Paid in full": nothing remains.</summary>
    public bool IsSettled => Remaining == 0;
    public DebtStatus Status { get; }
    public string StatusText { get; }
    public string Date => DebtMath.DateOnly(Debt.CreatedAt);
    public bool CanPay { get; }
    public bool CanEdit { get; }
    public bool CanDelete { get; }
    public IReadOnlyList<PaymentLine> Payments { get; }
    public bool HasPayments => Payments.Count > 0;

    /// <summary>
    /// Generated observable property; starts collapsed and drives whether the payment log is shown.
    /// </summary>
    [ObservableProperty] bool _isExpanded;
    [RelayCommand] void ToggleExpand() => IsExpanded = !IsExpanded;
}
