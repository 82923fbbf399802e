/*
 * Backs a dialog that records a payment against one invoice: the constructor prefills the amount
 * from the outstanding balance, Validate checks the bound inputs, Body turns them into a request
 * dictionary, and SaveAsync sends it through the billing API. Success hands the returned invoice
 * to onSaved and then closes; failure shows the message in FormError and keeps the form open.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Billing;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Billing;
public sealed partial class PaymentFormViewModel : ObservableObject
{
    private readonly IBillingApi       _api;
    private readonly ILocalizer        _loc;
    private readonly Invoice           _invoice;
    private readonly DateOnly          _today;
    private readonly Action<Invoice>   _onSaved;
    private readonly Action            _close;

    public PaymentFormViewModel(IBillingApi api, ILocalizer loc, Invoice invoice, DateOnly today,
                                Action<Invoice> onSaved, Action close)
    {
        _api = api; _loc = loc; _invoice = invoice; _today = today; _onSaved = onSaved; _close = close;
        Methods = MethodChoices.Create(loc);
        // Defaults to the first method, so the choice list must not be empty.
        _method = Methods[0];
        // prefill with what's outstanding
        var due = (long)Math.Round(invoice.Balance ?? 0m);
        _amount = due > 0 ? due.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        Balance = due;
    }

    public string Title       => _loc.Format("Billing_Payments_RecordFor", _invoice.Number ?? "");
    public long   Balance     { get; }
    public string BalanceText => _loc.Format("Billing_Field_BalanceIs",
        BillingMath.Money(Balance, _loc));

    public ObservableCollection<PickerOption> Methods { get; }

    [ObservableProperty] private string _amount;
    [ObservableProperty] private PickerOption _method;
    [ObservableProperty] private DateTime? _paidAt;
    [ObservableProperty] private string _reference = "";
    [ObservableProperty] private string _notes = "";

    [ObservableProperty] private string? _amountError;
    [ObservableProperty] private string? _dateError;
    [ObservableProperty] private string? _referenceError;
    [ObservableProperty] private string? _formError;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private bool _isBusy;

    public DateTime MaxDate => _today.ToDateTime(TimeOnly.MinValue);

    public bool Validate()
    {
        // FormError is cleared too, so a server error from an earlier attempt disappears on retry,
        // though it does not count toward the result.
        AmountError = DateError = ReferenceError = FormError = null;
        var amt = BillingMath.ParseAmount(Amount);
        // Amount must lie in (0, Balance]; with Balance 120, an entry of 150 gets the over-balance
        // message.
        if (amt is null or <= 0) AmountError = _loc["Billing_Error_AmountInvalid"];
        else if (amt > Balance)  AmountError = _loc.Format("Billing_Error_AmountOverBalance",
                                                           BillingMath.Money(Balance, _loc));
        // Only the calendar day is compared, so any time on today passes.
        if (PaidAt is { } p && DateOnly.FromDateTime(p) > _today) DateError = _loc["Billing_Error_DateInFuture"];
        if (Reference.Trim().Length > BillingMath.MaxReference) ReferenceError = _loc.Format("Billing_Error_TooLong", BillingMath.MaxReference);
        return AmountError is null && DateError is null && ReferenceError is null;
    }

    public Dictionary<string, object?> Body()
    {
        var b = new Dictionary<string, object?>
        {
            ["amount"] = BillingMath.ParseAmount(Amount) ?? 0,
            ["method"] = Method.Name ?? "cash",
        };
        // Optional keys are sent only when filled, and the payment date is sent as a day without
        // time.
        if (PaidAt is { } p) b["paid_at"] = BillingMath.Iso(DateOnly.FromDateTime(p));
        if (!string.IsNullOrWhiteSpace(Reference)) b["reference"] = Reference.Trim();
        if (!string.IsNullOrWhiteSpace(Notes))     b["notes"]     = Notes.Trim();
        return b;
    }

    private bool CanSave() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        if (!Validate()) return;
        // Raising IsBusy disables SaveCommand through NotifyCanExecuteChangedFor, blocking a
        // second submit until finally clears it.
        IsBusy = true;
        try
        {
            var invoice = await _api.RecordPaymentAsync(_invoice.Id, Body());
            _onSaved(invoice);
            _close();
        }
        catch (Exception ex) { FormError = BillingMath.ErrorMessage(ex, _loc); }
        finally { IsBusy = false; }
    }

    [RelayCommand] private void Cancel() => _close();
}
