/*
 * Drives a create-invoice form. The constructor builds the player picker and pay-now sub-models,
 * routes pay-now changes to Refresh, and adds a first line. Every line, discount or pay-now change
 * goes through Refresh, which rebuilds Preview from Totals and updates whether lines can be added
 * or removed. SaveAsync runs Validate, sends Body() through the API, closes the form and passes
 * the created invoice to onIssued. Any failure becomes FormError. Dispose releases the player
 * picker.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Billing;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Billing;

/// <summary>
/// Create-invoice authoring: pick a registered player, add line items
/// (qty × price, total live), optional discount + due date + notes, and an
/// optional "paid now" payment sent along with the invoice.
/// </summary>
public sealed partial class ManualInvoiceFormViewModel : ObservableObject, IDisposable
{
    private readonly IBillingApi _api;
    private readonly ILocalizer _loc;
    /// <summary>
    /// Fixed at construction; it is the earliest allowed due date in both MinDueDate and Validate.
    /// </summary>
    private readonly DateOnly _today;
    private readonly Action<Invoice> _onIssued;
    private readonly Action _close;

    public ManualInvoiceFormViewModel(
        IBillingApi api, ILocalizer loc, DateOnly today,
        Action<Invoice> onIssued, Action close, TimeSpan? searchDelay = null)
    {
        _api = api;
        _loc = loc;
        _today = today;
        _onIssued = onIssued;
        _close = close;
        Player = new PlayerPickerViewModel(api, true, searchDelay);
        PayNow = new PayNowViewModel(loc, false);
        PayNow.Changed += (_, _) => Refresh();
        // This must follow PayNow's creation, because AddLine's Refresh reads PayNow.Value. It
        // also assigns Preview for the first time.
        AddLine();
    }

    public PlayerPickerViewModel Player { get; }
    public PayNowViewModel PayNow { get; }

    public ObservableCollection<InvoiceLineViewModel> Lines { get; } = new();

    [ObservableProperty] private string _discount = "";
    [ObservableProperty] private DateTime? _dueAt;
    [ObservableProperty] private string _notes = "";
    /// <summary>
    /// Null-forgiven because the constructor's AddLine call sets it through Refresh before any
    /// reader sees it.
    /// </summary>
    [ObservableProperty] private InvoicePreview _preview = null!;

    [ObservableProperty] private string? _playerError;
    [ObservableProperty] private string? _discountError;
    [ObservableProperty] private string? _dueError;
    [ObservableProperty] private string? _formError;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddLineCommand))]
    private bool _canAddLine = true;

    /// <summary>Nothing is backdated.</summary>
    public DateTime MinDueDate => _today.ToDateTime(TimeOnly.MinValue);

    /// <summary>
    /// Recomputed on every read from the lines' raw text and the Discount string.
    /// </summary>
    public (long Subtotal, long Discount, long Total) Totals =>
        BillingMath.DraftTotals(Lines.Select(l => (l.Quantity, l.UnitPrice)), Discount);

    partial void OnDiscountChanged(string value) => Refresh();

    private void Refresh()
    {
        var (subtotal, discount, total) = Totals;
        Preview = InvoicePreview.Build(_loc, subtotal, discount, total, PayNow.Value);
        foreach (var line in Lines)
            line.CanRemove = Lines.Count > 1;
        CanAddLine = Lines.Count < BillingMath.MaxItems;
    }

    [RelayCommand(CanExecute = nameof(CanAddLine))]
    private void AddLine()
    {
        // Repeats the CanAddLine check so direct calls, such as the one in the constructor, cannot
        // exceed MaxItems.
        if (Lines.Count >= BillingMath.MaxItems) return;
        Lines.Add(new InvoiceLineViewModel(_loc, RemoveLine, Refresh));
        Refresh();
    }

    private void RemoveLine(InvoiceLineViewModel line)
    {
        if (Lines.Count <= 1) return; // an invoice always has at least one line
        Lines.Remove(line);
        Refresh();
    }

    public bool Validate()
    {
        // Clears old messages so errors from a previous attempt don't survive.
        FormError = DiscountError = DueError = PlayerError = null;

        if (Player.Selected is null)
            PlayerError = _loc["Billing_Error_PlayerRequired"];

        // ToList forces every line's Validate to run so each line shows its errors; All on its own
        // would stop at the first failing line.
        var linesOk = Lines.Select(l => l.Validate()).ToList().All(x => x);

        if (!string.IsNullOrWhiteSpace(Discount))
        {
            var discount = BillingMath.ParseAmount(Discount);
            // The discount applies to the sum of the lines, not the total.
            var subtotal = BillingMath.DraftTotals(
                Lines.Select(l => (l.Quantity, l.UnitPrice)),
                null).Item1;

            // For example, with a subtotal of 500, a discount of 600 is rejected, while a discount
            // of 500 passes.
            if (discount is null)
                DiscountError = _loc["Billing_Error_AmountInvalid"];
            else if (discount > subtotal)
                DiscountError = _loc["Billing_Error_DiscountTooBig"];
        }

        // Only the date part is compared, so a due date of today passes.
        if (DueAt is { } due && DateOnly.FromDateTime(due) < _today)
            DueError = _loc["Billing_Error_DueInPast"];

        var (_, _, total) = Totals;
        // The pay-now amount is checked against the total after discount.
        var payOk = PayNow.Validate(total);

        return PlayerError is null && linesOk && DiscountError is null && DueError is null && payOk;
    }

    /// <summary>Wire body, exposed pure so tests can pin the shape.</summary>
    public Dictionary<string, object?> Body()
    {
        // Discount and total come from DraftTotals' own reading of the Discount string.
        var (_, discount, total) = Totals;
        var body = new Dictionary<string, object?>
        {
            ["player_id"] = Player.Selected?.Id,
            ["items"] = Lines.Select(l => new Dictionary<string, object?>
            {
                ["description"] = new Dictionary<string, object?>
                {
                    ["ar"] = l.Description.Trim(),
                    ["en"] = l.Description.Trim()
                },
                ["quantity"] = BillingMath.ParseAmount(l.Quantity) ?? 1,
                ["unit_price"] = BillingMath.ParseAmount(l.UnitPrice) ?? 0
            }).ToList()
        };

        // The discount key is sent only for a positive discount.
        if (discount > 0)
            body["discount"] = discount;
        if (DueAt is { } due)
            body["due_at"] = BillingMath.Iso(DateOnly.FromDateTime(due));
        if (!string.IsNullOrWhiteSpace(Notes))
            body["notes"] = Notes.Trim();
        // The payment part is added only when PaymentPart returns something for the current
        // pay-now value.
        if (BillingMath.PaymentPart(PayNow.Value, total, false) is { } payment)
            body["payment"] = payment;

        return body;
    }

    private bool CanSave() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        if (!Validate()) return;

        IsBusy = true;
        try
        {
            var invoice = await _api.CreateInvoiceAsync(Body());
            // These calls sit inside the try block, so exceptions thrown by the close or onIssued
            // callbacks also end up as FormError.
            _close();
            _onIssued(invoice);
        }
        catch (Exception e)
        {
            FormError = BillingMath.ErrorMessage(e, _loc);
        }
        finally
        {
            // Runs on success and failure alike, so Save becomes available again after an error.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => _close();

    public void Dispose() => Player.Dispose();
}
