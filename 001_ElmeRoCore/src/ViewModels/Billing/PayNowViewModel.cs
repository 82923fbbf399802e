using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ElmeRo.Core.Billing;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Billing;

/// <summary>
/// The collapsible payment-now block shared by the invoice and the
/// subscription: the paid-now amount, the method, the reference and
/// the validation.
/// </summary>
public sealed partial class PayNowViewModel : ObservableObject
{
    private readonly ILocalizer _loc;

    public PayNowViewModel(ILocalizer loc, bool enabled)
    {
        _loc = loc;
        Enabled = enabled;
        Methods = MethodChoices.Create(loc);
        Method = Methods[0];
    }

    public ObservableCollection<PickerOption> Methods { get; }

    [ObservableProperty]
    private bool _enabled;

    [ObservableProperty]
    private string _amount = "";

    [ObservableProperty]
    private PickerOption _method;

    [ObservableProperty]
    private string _reference = "";

    [ObservableProperty]
    private string? _amountError;

    [ObservableProperty]
    private string? _referenceError;

    /// <summary>
    /// The block's state.
    /// </summary>
    public PayNow Value => new(Enabled, Amount, Method.Name ?? "cash", Reference);

    /// <summary>
    /// Validates the block: a readable amount, no money over the
    /// total, a reference of at most 80 characters.
    /// </summary>
    public bool Validate(long total)
    {
        AmountError = null;
        ReferenceError = null;

        // An unreadable amount is reported only when the block is on and the field is non-blank; a
        // blank amount falls through to the over-total check.
        if (Enabled && !string.IsNullOrWhiteSpace(Amount)
            && BillingMath.ParseAmount(Amount) is null)
        {
            AmountError = _loc["Billing_Error_AmountInvalid"];
        }
        else if (BillingMath.PaysMoreThan(Value, total))
        {
            AmountError = _loc.Format("Billing_Error_AmountOverTotal",
                BillingMath.Money(total, _loc));
        }

        // Surrounding spaces are ignored, so a reference of 80 characters plus padding still
        // passes.
        if (Reference.Trim().Length > BillingMath.MaxReference)
        {
            ReferenceError = _loc.Format("Billing_Error_TooLong", BillingMath.MaxReference);
        }

        return AmountError is null && ReferenceError is null;
    }

    partial void OnEnabledChanged(bool value) => Changed?.Invoke(this, EventArgs.Empty);

    partial void OnAmountChanged(string value) => Changed?.Invoke(this, EventArgs.Empty);

    public event EventHandler? Changed;
}
