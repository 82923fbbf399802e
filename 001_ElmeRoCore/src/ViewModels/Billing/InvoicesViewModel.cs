/*
 * Screen model for the invoice list. Query gathers the status, search, filter and paging state
 * into one InvoiceQuery, and LoadAsync sends it to the billing API, then rebuilds Rows, the pager
 * and the summary tiles. Status chips and the kind, date and overdue filters call Reload on every
 * change, while search text passes through a cancellable delay first. Each load and each search
 * wait owns a CancellationTokenSource, and a newer one cancels the older, so only the latest
 * request updates the screen. Opening a row or issuing an invoice swaps in a detail model whose
 * close callback disposes it and reloads the list.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Billing;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Platform;

namespace ElmeRo.Core.ViewModels.Billing;

/// <summary>
/// Invoice history screen model.
///
/// The kind/date/overdue filters apply on edit; the debounced <see cref="Search"/> box waits
/// behind <see cref="_searchDelay"/> and a fresh keystroke supersedes a pending one, so typing a
/// three-letter client name issues one request rather than three.
/// </summary>
public sealed partial class InvoicesViewModel : DialogPageViewModel
{
    private readonly IBillingApi _api;
    private readonly ISessionContext _session;
    private readonly IDocumentService _docs;
    private readonly TimeProvider _clock;
    private readonly TimeSpan _searchDelay;

    /// <summary>
    /// Belongs to the newest LoadAsync call. The check in its finally block compares against this
    /// field to decide whether that call may clear IsLoading.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Token for the pending search delay. Each keystroke replaces it after cancelling the previous
    /// one.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    /// <summary>Guards the filter hooks so setting several filters at once does not reload per field.</summary>
    private bool _suppress;

    [ObservableProperty] private bool _isFilterOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty), nameof(IsBusy))] private bool _isLoading;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))] private int _rowCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy))] private bool _isExporting;

    /// <summary>Drives the status chips; "all" means no filter and is sent as none.</summary>
    [ObservableProperty] private string _status = "all";
    [ObservableProperty] private string _search = "";
    /// <summary>
    /// A Kind whose Name is null (the first entry of Kinds) means no kind filter.
    /// </summary>
    [ObservableProperty] private PickerOption _kind;

    [ObservableProperty] private DateTime? _fromDate;
    [ObservableProperty] private DateTime? _toDate;
    [ObservableProperty] private bool _overdueOnly;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDetail), nameof(ShowList))]
    private InvoiceDetailViewModel? _detail;

    public ObservableCollection<InvoiceRowViewModel> Rows { get; } = new();

    public InvoicesViewModel(IBillingApi api, ISessionContext session, ILocalizer loc,
        FeatureFlags flags, TimeProvider clock, IDocumentService docs, TimeSpan? searchDelay = null)
        : base(loc)
    {
        _api = api;
        _session = session;
        _docs = docs;
        _clock = clock;
        // A null delay falls back to 350 ms. A zero or negative delay skips the wait in
        // DebouncedAsync and reloads at once.
        _searchDelay = searchDelay ?? TimeSpan.FromMilliseconds(350);

        var role = session.Current?.Role;
        // Seeing the list needs both the V2 flag and issue permission. Export also needs its own
        // permission, so CanExport is true only when IsAllowed is.
        IsAllowed = flags.IsV2 && BillingAccess.CanIssueInvoices(role);
        CanIssue = IsAllowed;
        CanExport = IsAllowed && BillingAccess.CanExportInvoices(role);

        // LoadAsync is handed to the pager, so loads it starts run through the same cancellation
        // and busy handling.
        Pager = new PagerViewModel(loc, LoadAsync, 25);

        // Chips are ordered "all" first, then each status in BillingMath.InvoiceStatuses order.
        // Selecting a chip forwards its Key to SelectStatus.
        StatusChips = new ObservableCollection<ChoiceViewModel>(
            new[] { "all" }.Concat(BillingMath.InvoiceStatuses).Select(s =>
                new ChoiceViewModel(s, ChipLabel(s), c => SelectStatus(c.Key))));
        Kinds = new ObservableCollection<PickerOption>(KindOptions());

        // While the default chip and kind are set, SelectStatus and FiltersChanged return early,
        // so construction starts no load. The constructor also writes _kind directly, bypassing
        // OnKindChanged.
        _suppress = true;
        StatusChips[0].IsSelected = true;
        _kind = Kinds[0];
        _suppress = false;

        // Tiles start from a null summary, so each amount goes to BillingMath.Money as null.
        Tiles = new ObservableCollection<InfoTile>(BuildTiles(null));
    }

    public bool IsAllowed { get; }

    public bool CanIssue { get; }

    public bool CanExport { get; }

    public PagerViewModel Pager { get; }

    public ObservableCollection<ChoiceViewModel> StatusChips { get; }

    public ObservableCollection<PickerOption> Kinds { get; }

    public ObservableCollection<InfoTile> Tiles { get; }

    public bool IsBusy => IsLoading || IsExporting;

    public bool HasDetail => Detail is not null;

    public bool ShowList => IsAllowed && !HasDetail;

    public bool IsEmpty => !IsLoading && RowCount == 0;

    /// <summary>How many of the panel's filters (kind, dates, overdue) are set; drives the badge.</summary>
    public int ActiveFilterCount =>
        (Kind.Name is not null ? 1 : 0) + (FromDate is not null ? 1 : 0) + (ToDate is not null ? 1 : 0) + (OverdueOnly ? 1 : 0);

    public bool HasActiveFilters => ActiveFilterCount > 0;

    private string ChipLabel(string s) => s == "all" ? Loc["Billing_All"] : BillingMath.StatusLabel(s, Loc);

    private IEnumerable<PickerOption> KindOptions()
    {
        // Entry 0 has no Name, so it sends no kind filter and adds nothing to ActiveFilterCount.
        // Real kinds get ids 1, 2, … in InvoiceKinds order.
        yield return new PickerOption(0, Loc["Billing_All"]);
        var i = 1;
        foreach (var kind in BillingMath.InvoiceKinds)
        {
            yield return new PickerOption(i++, BillingMath.KindLabel(kind, Loc), Name: kind);
        }
    }

    private IEnumerable<InfoTile> BuildTiles(InvoiceSummary? s) => new[]
    {
        new InfoTile(Loc["Billing_Summary_Total"], BillingMath.Money(s?.Total, Loc), "ReceiptMoney24", "Accent.Brand"),
        new InfoTile(Loc["Billing_Summary_Paid"], BillingMath.Money(s?.Paid, Loc), "CheckmarkCircle24", "Accent.Teal"),
        new InfoTile(Loc["Billing_Summary_Balance"], BillingMath.Money(s?.Balance, Loc), "Warning24", "Accent.Red"),
    };

    /// <summary>
    /// Sort is fixed to newest issue date first. "all" is sent as null, blank search is sent as
    /// null and other search text is trimmed. Dates are cut to their calendar day before
    /// formatting, so any time of day is dropped.
    /// </summary>
    public InvoiceQuery Query()
    {
        var status = Status == "all" ? null : Status;
        return new InvoiceQuery(Pager.Page, Pager.PerPage, "-issued_at", status, Kind.Name,
            FromDate is { } f ? BillingMath.Iso(DateOnly.FromDateTime(f)) : null,
            ToDate is { } t ? BillingMath.Iso(DateOnly.FromDateTime(t)) : null,
            OverdueOnly, string.IsNullOrWhiteSpace(Search) ? null : Search.Trim());
    }

    private void SelectStatus(string key)
    {
        if (_suppress)
        {
            return;
        }
        Status = key;
        Reload();
    }

    private async Task DebouncedAsync(CancellationToken ct)
    {
        try
        {
            if (_searchDelay > TimeSpan.Zero)
            {
                await Task.Delay(_searchDelay, ct);
            }
            // Checked again because the delay can finish just as a newer keystroke cancels the
            // token.
            if (!ct.IsCancellationRequested)
            {
                Reload();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    partial void OnSearchChanged(string value)
    {
        // Cancelling ends the earlier pending delay, so only the last keystroke within the delay
        // window reaches Reload.
        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        _ = DebouncedAsync(cts.Token);
    }

    partial void OnKindChanged(PickerOption value) => FiltersChanged();

    partial void OnFromDateChanged(DateTime? value) => FiltersChanged();

    partial void OnToDateChanged(DateTime? value) => FiltersChanged();

    partial void OnOverdueOnlyChanged(bool value) => FiltersChanged();

    private void FiltersChanged()
    {
        // The badge notifications fire even while suppressed. Only the reload is held back.
        OnPropertyChanged(nameof(ActiveFilterCount));
        OnPropertyChanged(nameof(HasActiveFilters));
        if (_suppress)
        {
            return;
        }
        Reload();
    }

    private void Reload()
    {
        // The pager is reset before loading, so Query reads the reset page values.
        Pager.Reset();
        _ = LoadAsync();
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // All four panel filters are reset under suppression, then FiltersChanged runs once for a
        // single reload. Status and search are left as they are.
        _suppress = true;
        Kind = Kinds[0];
        FromDate = null;
        ToDate = null;
        OverdueOnly = false;
        _suppress = false;
        FiltersChanged();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (!IsAllowed)
        {
            return;
        }
        // Cancelling the previous load marks its result as stale, so it is dropped below.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();

        IsLoading = true;
        Error = null;
        try
        {
            var result = await _api.GetInvoicesAsync(Query(), cts.Token);
            // A request that ignored the token can still return after a newer load has started.
            // Returning here keeps its stale rows off the screen.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            Rows.Clear();
            foreach (var invoice in result.Page.Rows)
            {
                Rows.Add(new InvoiceRowViewModel(Loc, invoice, OpenCommand));
            }
            Pager.Apply(result.Page);
            RowCount = Rows.Count;

            Tiles.Clear();
            foreach (var tile in BuildTiles(result.Summary))
            {
                Tiles.Add(tile);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A failure from a superseded load is not shown, because the newer load owns Error.
            if (!cts.IsCancellationRequested)
            {
                Error = BillingMath.ErrorMessage(ex, Loc);
            }
        }
        finally
        {
            // Only the newest load clears IsLoading. Otherwise an older call finishing late would
            // end the busy state while the newer one is still running.
            if (ReferenceEquals(_cts, cts))
            {
                IsLoading = false;
            }
        }
    }

    [RelayCommand]
    public void Open(InvoiceRowViewModel? row)
    {
        if (row is not null)
        {
            OpenInvoice(row.Id);
        }
    }

    public void OpenInvoice(int id)
    {
        // Any detail already open is disposed before it is replaced.
        Detail?.Dispose();
        // The close callback disposes the detail and reloads the list, so changes made in the
        // detail show up in the rows and tiles.
        var detail = new InvoiceDetailViewModel(_api, _session, Loc, _docs, _clock, id, () =>
        {
            Detail?.Dispose();
            Detail = null;
            _ = LoadAsync();
        });
        Detail = detail;
        _ = detail.LoadAsync();
    }

    [RelayCommand]
    private void NewInvoice()
    {
        if (!CanIssue)
        {
            return;
        }
        // Today's date comes from the injected clock in local time, which the form receives as its
        // date.
        var today = DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);
        var form = new ManualInvoiceFormViewModel(_api, Loc, today, inv =>
        {
            // After issuing, the list reloads and the new invoice opens in the detail view. A null
            // number is shown as an empty string.
            Notice = Loc.Format("Billing_Invoices_Issued", inv.Number ?? "");
            _ = LoadAsync();
            OpenInvoice(inv.Id);
        }, CloseDialog);
        ShowDialog(form);
        _ = form.Player.EnsureLoadedAsync();
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        if (!CanExport)
        {
            return;
        }
        // Export does not cancel loads. IsBusy covers both operations.
        IsExporting = true;
        Error = null;
        try
        {
            // The export uses the same Query as the list, so the current status, filters, search
            // and paging values are all sent.
            var bytes = await _api.ExportInvoicesCsvAsync(Query());
            // The name uses an invariant yyyy-MM-dd date, so the file name is the same in every UI
            // language.
            var name = $"invoices-{_clock.GetLocalNow().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.csv";
            await _docs.SaveAsync(bytes, name, "CSV (*.csv)|*.csv");
        }
        catch (Exception ex)
        {
            Error = BillingMath.ErrorMessage(ex, Loc);
        }
        finally
        {
            IsExporting = false;
        }
    }

    /// <summary>
    /// Chip labels are recomputed from their keys. The reload rebuilds rows and tiles with the new
    /// language.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        foreach (var chip in StatusChips)
        {
            chip.Label = ChipLabel(chip.Key);
        }
        Pager.Refresh();
        _ = LoadAsync();
    }

    public override void Dispose()
    {
        // Both pending operations are cancelled, so no late load or search delay updates the
        // disposed model.
        _cts?.Cancel();
        _searchCts?.Cancel();
        Detail?.Dispose();
        base.Dispose();
    }
}
