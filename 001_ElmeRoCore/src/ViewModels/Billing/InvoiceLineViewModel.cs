/*
 * Holds one editable invoice row as raw text fields. Edits to quantity or price are reported to
 * the owning form through the changed callback, and removal is handed to the owner through the
 * remove callback. LineTotal is re-announced whenever Quantity or UnitPrice changes. The owner
 * sets CanRemove, which gates the remove command. Validate fills one error string per field and
 * returns true only when all three are clear.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Billing;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Billing;

/// <summary>One draft row in the manual-invoice form.</summary>
public sealed partial class InvoiceLineViewModel : ObservableObject
{
    private readonly ILocalizer _loc;
    /// <summary>
    /// Supplied by the owning form, which decides whether the row is actually removed.
    /// </summary>
    private readonly Action<InvoiceLineViewModel> _remove;
    /// <summary>
    /// Called only on quantity or price edits so the owner can recompute totals; description edits
    /// do not call it.
    /// </summary>
    private readonly Action _changed;

    public InvoiceLineViewModel(ILocalizer loc, Action<InvoiceLineViewModel> remove, Action changed)
    {
        _loc = loc;
        _remove = remove;
        _changed = changed;
    }

    [ObservableProperty] private string _description = "";

    [NotifyPropertyChangedFor(nameof(LineTotal))]
    [ObservableProperty] private string _quantity = "1";

    [NotifyPropertyChangedFor(nameof(LineTotal))]
    [ObservableProperty] private string _unitPrice = "";

    public string LineTotal => BillingMath.Money(
        BillingMath.LineTotal(Quantity, UnitPrice), _loc);

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveCommand))]
    private bool _canRemove;

    [ObservableProperty] private string? _descriptionError;
    [ObservableProperty] private string? _quantityError;
    [ObservableProperty] private string? _unitPriceError;

    partial void OnQuantityChanged(string value) => _changed();
    partial void OnUnitPriceChanged(string value) => _changed();

    public bool Validate()
    {
        // The description is trimmed before the checks, so a whitespace-only description counts as
        // empty.
        var description = Description.Trim();
        DescriptionError = description.Length == 0
            ? _loc["Billing_Error_DescriptionRequired"]
            : description.Length > BillingMath.MaxDescription
                ? _loc.Format("Billing_Error_TooLong", BillingMath.MaxDescription)
                : null;

        var quantity = BillingMath.ParseAmount(Quantity);
        // Quantity must parse and lie in 1..1000 inclusive: "0", "1001" and unparseable text all
        // fail.
        QuantityError = quantity is null or < 1 or > 1000
            ? _loc["Billing_Error_QuantityInvalid"]
            : null;

        var unit = BillingMath.ParseAmount(UnitPrice);
        UnitPriceError = unit is null or <= 0 ? _loc["Billing_Error_AmountInvalid"] : null;

        // All three checks run before returning, so every field shows its error at once.
        return DescriptionError is null && QuantityError is null && UnitPriceError is null;
    }

    [RelayCommand(CanExecute = nameof(CanRemove))]
    private void Remove() => _remove(this);
}
