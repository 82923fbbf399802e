/*
 * Shows one invoice, fetched by id through the billing API. LoadAsync fetches it, and Apply
 * rebuilds the bound row collections and raises notifications for every computed property. Action
 * commands open dialogs whose callbacks return the updated invoice. That invoice goes through
 * Updated, which re-applies it, sets a notice and raises Changed. BuildSheet and the PDF commands
 * read the state that the last Apply left behind, and a language change re-runs Apply so every
 * label is rebuilt.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Billing;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;
using ElmeRo.Core.Platform;

namespace ElmeRo.Core.ViewModels.Billing;

/// <summary>One invoice — header, billed-to, line items, payments, status, actions, documents.</summary>
public sealed partial class InvoiceDetailViewModel : DialogPageViewModel
{
    private readonly IBillingApi _api;
    private readonly IDocumentService _docs;
    private readonly TimeProvider _clock;
    private readonly Action _back;
    private readonly Role? _role;

    public InvoiceDetailViewModel(
        IBillingApi api,
        ISessionContext session,
        ILocalizer loc,
        IDocumentService docs,
        TimeProvider clock,
        int id,
        Action back)
        : base(loc)
    {
        _api = api;
        _docs = docs;
        _clock = clock;
        _back = back;
        Id = id;
        // The role is read once, here, so later permission checks use this value even if the
        // session changes.
        _role = session.Current?.Role;
    }

    public int Id { get; }

    /// <summary>
    /// Raised only after a successful payment or void, not after a plain load, so a parent list
    /// refreshes only when data actually changed.
    /// </summary>
    public event EventHandler? Changed;

    // -- exposed state ----------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoaded))]
    public partial Invoice? Invoice { get; set; }

    public bool IsLoaded => Invoice is not null;

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial bool IsNotFound { get; set; }

    [ObservableProperty]
    public partial bool IsWorking { get; set; }

    public ObservableCollection<InfoRow> BilledTo { get; } = [];
    public ObservableCollection<InfoRow> Details { get; } = [];
    public ObservableCollection<InvoiceItemRow> Items { get; } = [];
    public ObservableCollection<InfoRow> Totals { get; } = [];
    public ObservableCollection<PaymentRowViewModel> Payments { get; } = [];

    /// <summary>
    /// Swaps direction for right-to-left languages, so the back arrow always points toward the
    /// leading edge.
    /// </summary>
    public string BackIcon => Loc.IsRightToLeft ? "ArrowRight24" : "ArrowLeft24";

    public string Number => Invoice?.Number ?? "";

    public string KindLabel => BillingMath.KindLabel(Invoice?.Kind, Loc);

    public Badge? Status =>
        Invoice is null
            ? null
            : new Badge(BillingMath.StatusLabel(Invoice.Status, Loc), BillingMath.InvoiceStatusTone(Invoice.Status));

    public bool IsVoid => Invoice?.Status == "void";

    /// <summary>
    /// Appends the reason only when one exists; a void invoice with a blank reason shows just the
    /// localized flag text.
    /// </summary>
    public string? VoidBanner =>
        !IsVoid ? null
        : string.IsNullOrWhiteSpace(Invoice!.VoidReason) ? Loc["Billing_Invoice_IsVoid"]
        : $"{Loc["Billing_Invoice_IsVoid"]} — {Invoice.VoidReason}";

    /// <summary>
    /// Depends on the Payments collection rather than an observable field, so it is refreshed only
    /// by the explicit notification in Apply.
    /// </summary>
    public bool HasPayments => Payments.Count > 0;

    public string? Notes => string.IsNullOrWhiteSpace(Invoice?.Notes) ? null : Invoice!.Notes;

    public bool CanRecordPayment =>
        Invoice is not null && BillingAccess.CanTakePayments(_role) && BillingMath.CanPayInvoice(Invoice);

    public bool CanVoidInvoice =>
        Invoice is not null && BillingAccess.CanVoid(_role) && BillingMath.CanVoidInvoice(Invoice);

    /// <summary>Void is permitted but not offered — the action would always be refused.</summary>
    public bool ShowVoidHint =>
        Invoice is not null && BillingAccess.CanVoid(_role) && !IsVoid && !BillingMath.CanVoidInvoice(Invoice);

    // -- loading ----------------------------------------------------------

    [RelayCommand]
    public async Task LoadAsync()
    {
        // The flags are reset before the fetch. A failed reload keeps the previously applied
        // Invoice and rows on screen and only sets Error or IsNotFound.
        IsLoading = true;
        Error = null;
        IsNotFound = false;

        try
        {
            var invoice = await _api.GetInvoiceAsync(Id);
            Apply(invoice);
        }
        catch (ApiException e) when (e.Kind == ApiErrorKind.NotFound)
        {
            IsNotFound = true;
        }
        catch (Exception e)
        {
            Error = BillingMath.ErrorMessage(e, Loc);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The collections are get-only, so each one is cleared and refilled in place, and bindings see
    /// a Clear followed by Adds.
    /// </summary>
    private void Apply(Invoice inv)
    {
        Invoice = inv;
        BilledTo.Clear();
        BilledTo.Add(new InfoRow(Loc["Billing_Field_Player"], inv.Player?.Name ?? "—"));
        BilledTo.Add(new InfoRow(Loc["Billing_Field_Phone"], inv.Player?.Phone ?? "—", LeftToRight: true));
        BilledTo.Add(new InfoRow(Loc["Billing_Field_Gym"], inv.Gym?.Name ?? "—"));

        Details.Clear();
        Details.Add(new InfoRow(Loc["Billing_Field_IssuedAt"], BillingMath.FormatDateTime(inv.IssuedAt), LeftToRight: true));
        Details.Add(new InfoRow(Loc["Billing_Field_DueAt"], BillingMath.FormatDay(inv.DueAt), LeftToRight: true));
        // The period row appears when either end is present; a missing end is passed to FormatDay
        // as null.
        if (inv.PeriodStart is not null || inv.PeriodEnd is not null)
            Details.Add(new InfoRow(Loc["Billing_Field_Period"],
                $"{BillingMath.FormatDay(inv.PeriodStart)} → {BillingMath.FormatDay(inv.PeriodEnd)}",
                LeftToRight: true));

        Details.Add(new InfoRow(Loc["Billing_Field_CreatedBy"], inv.CreatedBy?.Name ?? "—"));

        Items.Clear();
        // A null item list is treated as empty.
        foreach (var item in inv.Items ?? [])
            Items.Add(new InvoiceItemRow(
                item.Description?.In(Loc.Language) is { Length: > 0 } d ? d : "—",
                Formatters.Number(item.Quantity),
                BillingMath.Money(item.UnitPrice, Loc),
                BillingMath.Money(item.Total, Loc)));

        Totals.Clear();
        Totals.Add(new InfoRow(Loc["Billing_Field_Subtotal"], BillingMath.Money(inv.Subtotal, Loc)));
        // A null discount counts as zero, so the discount row appears only for a positive amount.
        if ((inv.Discount ?? 0) > 0)
            Totals.Add(new InfoRow(Loc["Billing_Field_Discount"], "− " + BillingMath.Money(inv.Discount, Loc)));
        Totals.Add(new InfoRow(Loc["Billing_Field_Total"], BillingMath.Money(inv.Total, Loc), Strong: true));
        Totals.Add(new InfoRow(Loc["Billing_Field_Paid"], BillingMath.Money(inv.PaidAmount, Loc)));
        // The balance is marked red only when something is actually owed. A balance of 50 on a
        // live invoice is red; the same balance on a void invoice is not.
        var owed = (inv.Balance ?? 0) > 0 && inv.Status != "void";
        Totals.Add(new InfoRow(Loc["Billing_Field_Balance"], BillingMath.Money(inv.Balance, Loc),
            false, true, owed ? "Red" : null));

        // A payment can only be removed while the invoice is still live.
        var canVoidPayment = BillingAccess.CanVoid(_role) && inv.Status != "void";
        // Each row receives the same void permission, computed once above from role and invoice
        // status.
        Payments.Clear();
        foreach (var p in inv.Payments ?? [])
            Payments.Add(new PaymentRowViewModel(Loc, p, canVoidPayment));

        // These properties derive from Invoice or Payments and have no notifications of their own.
        // A new computed property must be added to this list, or the view will not refresh it
        // after a load or an action.
        foreach (var name in new[]
        {
            nameof(Number), nameof(KindLabel), nameof(Status), nameof(IsVoid), nameof(VoidBanner),
            nameof(Notes), nameof(HasPayments), nameof(CanRecordPayment), nameof(CanVoidInvoice), nameof(ShowVoidHint),
        })
            OnPropertyChanged(name);
    }

    // -- actions ----------------------------------------------------------

    private void Updated(Invoice inv, string notice)
    {
        // Apply runs before Notice and Changed, so handlers of Changed already see the refreshed
        // state.
        Apply(inv);
        Notice = notice;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Back() => _back();

    [RelayCommand]
    private void RecordPayment()
    {
        // The command declares no CanExecute, so it guards here against invocation when payment is
        // not allowed.
        if (!CanRecordPayment)
            return;
        // The default payment date is today's local date from the injected clock, which lets a
        // fixed clock pin it.
        ShowDialog(new PaymentFormViewModel(_api, Loc, Invoice!, DateOnly.FromDateTime(_clock.GetLocalNow().DateTime),
            inv => Updated(inv, Loc["Billing_Payments_Recorded"]), CloseDialog));
    }

    [RelayCommand]
    private void VoidPayment(PaymentRowViewModel? payment)
    {
        // Ignores a null parameter, rows not marked voidable, or a call before any invoice is
        // loaded.
        if (payment is null || !payment.CanVoid || Invoice is null)
            return;

        ShowDialog(new ReasonDialogViewModel(Loc,
            Loc.Format("Billing_Payments_VoidTitle", payment.Amount),
            Loc["Billing_Payments_VoidMessage"],
            async (reason, _) =>
            {
                // The cancellation token supplied by the dialog is discarded here, unlike in the
                // invoice void below.
                var inv = await _api.VoidPaymentAsync(Id, payment.Id, reason);
                Updated(inv, Loc["Billing_Payments_Voided"]);
            },
            CloseDialog));
    }

    [RelayCommand]
    private void VoidInvoice()
    {
        if (!CanVoidInvoice)
            return;

        ShowDialog(new ReasonDialogViewModel(Loc,
            Loc.Format("Billing_Invoice_VoidTitle", Number),
            Loc["Billing_Invoice_VoidMessage"],
            async (reason, cancel) =>
            {
                var inv = await _api.VoidInvoiceAsync(Id, reason, cancel);
                Updated(inv, Loc["Billing_Invoice_Voided"]);
            },
            CloseDialog,
            checkboxText: Invoice!.SubscriptionId is not null ? Loc["Billing_Invoice_CancelSubscription"] : null));
    }

    [RelayCommand]
    private async Task PdfAsync(string? kind)
    {
        if (Invoice is null || string.IsNullOrEmpty(kind))
            return;
        // The kind string is split on dashes. For example, "receipt-en" gives a receipt in
        // English, "invoice" gives an invoice in Arabic, and any second part other than "en" falls
        // back to Arabic.
        var parts = kind.Split('-');
        var receipt = parts[0] == "receipt";
        var lang = parts.Length > 1 && parts[1] == "en" ? "en" : "ar";

        // IsWorking covers both the download and the opening, and a failure in either is shown
        // through Error.
        IsWorking = true;
        Error = null;
        try
        {
            var pdf = await _api.GetInvoicePdfAsync(Id, lang, receipt);
            // The file name uses the sanitized number. For example, number "INV/12" with kind
            // "receipt-en" becomes INV-12-receipt-en.pdf.
            await _docs.OpenPdfAsync(pdf, $"{FileSafe(Number)}-{(receipt ? "receipt" : "invoice")}-{lang}.pdf");
        }
        catch (Exception e)
        {
            Error = BillingMath.ErrorMessage(e, Loc);
        }
        finally
        {
            IsWorking = false;
        }
    }

    [RelayCommand]
    private void Print()
    {
        // Does nothing until an invoice is loaded.
        if (Invoice is not null)
            _docs.Print(BuildSheet());
    }

    // -- printing (pure, for the tests) -----------------------------------

    /// <summary>The restrained print sheet for this invoice.</summary>
    public PrintableDocument BuildSheet()
    {
        // Reads the rows Apply built rather than the raw invoice, so the sheet matches what is on
        // screen. Without an invoice, the first heading falls back to the app name.
        var blocks = new List<PrintBlock>
        {
            new PrintHeading(Invoice?.Gym?.Name ?? Loc["AppName"]),
            new PrintHeading($"{KindLabel} {Number} · {Status?.Text}", 14),
        };
        if (VoidBanner is { } banner)
            blocks.Add(new PrintParagraph(banner, Bold: true));

        // Billed-to and detail rows are merged into a single rows block.
        blocks.Add(new PrintRows(BilledTo.Concat(Details).Select(ToPrint).ToList()));

        if (Items.Count > 0)
            blocks.Add(new PrintTable(
                                  [Loc["Billing_Field_Description"], Loc["Billing_Field_Quantity"],
                                      Loc["Billing_Field_UnitPrice"], Loc["Billing_Field_Total"]],
                                  Items.Select(i => (IReadOnlyList<string>)[i.Description, i.Quantity, i.UnitPrice, i.Total])
                                       .ToList()));

        blocks.Add(new PrintRows(Totals.Select(ToPrint).ToList()));
        if (Notes is { } notes)
            blocks.Add(new PrintParagraph($"{Loc["Billing_Field_Notes"]}: {notes}"));

        if (Payments.Count > 0)
            blocks.Add(new PrintTable(
                [Loc["Billing_Field_Amount"], Loc["Billing_Field_Method"], Loc["Billing_Field_PaidAt"]],
                Payments.Select(p => (IReadOnlyList<string>)
                        [p.IsVoid ? $"{p.Amount} ({p.VoidText})" : p.Amount, p.Method, p.Meta])
                    .ToList()));

        // The sheet direction follows the current language, and the paper size is always A4.
        return new PrintableDocument(Number, Loc.IsRightToLeft, PaperKind.A4, blocks);
    }

    private static PrintRow ToPrint(InfoRow r) => new(r.Label, r.Value, r.LeftToRight, r.Strong);

    /// <summary>
    /// Replaces every character that the platform forbids in file names with a dash. If the result
    /// is empty, for example because the invoice has no number yet, it falls back to "invoice".
    /// </summary>
    internal static string FileSafe(string s)
    {
        var bad = Path.GetInvalidFileNameChars();
        var cleaned = new string(s.Select(c => bad.Contains(c) ? '-' : c).ToArray());
        return cleaned.Length > 0 ? cleaned : "invoice";
    }

    protected override void OnLanguageChanged()
    {
        // BackIcon depends on text direction and has no notification of its own, so it is raised
        // here.
        OnPropertyChanged(nameof(BackIcon));
        // Re-applying the loaded invoice rebuilds every localized label, date and money string in
        // the new language.
        if (Invoice is not null)
            Apply(Invoice);
    }
}
