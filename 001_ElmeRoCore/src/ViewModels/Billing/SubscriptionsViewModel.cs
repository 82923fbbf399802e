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
/// The subscriptions screen: the server lists every subscription, optionally filtered by status and
/// by date range, and there are two extra queues, <b>expiring soon</b> and <b>expired players</b>.
///
/// On v1 the same screen drives the gym's legacy endpoints; what differs
/// is the filter set and the queues offered.
/// </summary>
/// <remarks>
/// "Create" opens the wizard from scratch, where the player is chosen as part of the flow.
/// </remarks>
public sealed partial class SubscriptionsViewModel : DialogPageViewModel
{
    private readonly IBillingApi _api;
    private readonly ISessionContext _session;
    private readonly IDocumentService _docs;
    private readonly TimeProvider _clock;
    private readonly TimeSpan? _searchDelay;
    private CancellationTokenSource? _cts;
    private bool _suppress;

    public SubscriptionsViewModel(
        IBillingApi api, ISessionContext session, ILocalizer loc, FeatureFlags flags, TimeProvider clock,
        IDocumentService docs, TimeSpan? searchDelay = null) : base(loc)
    {
        _api = api;
        _session = session;
        _docs = docs;
        _clock = clock;
        _searchDelay = searchDelay;
        IsV2 = flags.IsV2;
        CanManage = BillingAccess.CanManageSubscriptions(session.Current?.Role);
        CanModify = BillingAccess.CanModifySubscriptions(session.Current?.Role, adding: false);

        Pager = new PagerViewModel(loc, LoadAsync, 25);
        FilterPlayer = new PlayerPickerViewModel(api, IsV2, searchDelay);
        FilterPlayer.SelectionChanged += (_, _) => FiltersChanged();

        Tabs =
        [
            new ChoiceViewModel("all", loc["Subs_Tab_all"], _ => SelectTab(SubscriptionsTab.All), "AppsList24"),
            new ChoiceViewModel("expiring", loc["Subs_Tab_expiring"], _ => SelectTab(SubscriptionsTab.Expiring), "Clock24"),
            new ChoiceViewModel("expired", loc["Subs_Tab_expired"], _ => SelectTab(SubscriptionsTab.Expired), "CalendarCancel24"),
        ];

        EndingChoices = new ObservableCollection<ChoiceViewModel>(
            SubscriptionRules.EndingWithinChoices.Select(d => new ChoiceViewModel(
                d.ToString(CultureInfo.InvariantCulture),
                loc.Format("Subs_DaysCount", d),
                c => EndingWithin = int.Parse(c.Key, CultureInfo.InvariantCulture))));

        StatusFilters = new ObservableCollection<PickerOption>(StatusFilterOptions());

        // Selecting the first tab, the 7-day choice and the first status here would otherwise fire
        // the change handlers and start loads before construction ends; _suppress mutes them.
        _suppress = true;
        Tabs[0].IsSelected = true;
        // The selected choice matches the field's initial value of 7, so the chips and
        // EndingWithin agree from the start; this assumes 7 is among EndingWithinChoices, or First
        // throws.
        EndingChoices.First(c => c.Key == SubscriptionRules.DefaultEndingWithin.ToString(CultureInfo.InvariantCulture)).IsSelected = true;
        _statusFilter = StatusFilters[0];
        _suppress = false;
    }

    /// <summary>True when the gym is on API v2.</summary>
    public bool IsV2 { get; }

    /// <summary>True when the session can record a new subscription.</summary>
    public bool CanManage { get; }

    /// <summary>True when the session can change or delete a subscription.</summary>
    public bool CanModify { get; }

    public string Subtitle => Loc[IsV2 ? "Subs_SubtitleV2" : "Subs_Subtitle"];

    /// <summary>The three views of the screen.</summary>
    public ObservableCollection<ChoiceViewModel> Tabs { get; }

    public ObservableCollection<ChoiceViewModel> EndingChoices { get; }

    public ObservableCollection<PickerOption> StatusFilters { get; }

    public PlayerPickerViewModel FilterPlayer { get; }

    public PagerViewModel Pager { get; }

    /// <summary>Whether the All-subscriptions filter row is showing; the active tab owns its own filters.</summary>
    public bool ShowFilterPanel => IsFilterOpen && ShowFilters;

    /// <summary>Set when a row's invoice opens.</summary>
    [NotifyPropertyChangedFor(nameof(HasDetail))]
    [ObservableProperty]
    private InvoiceDetailViewModel? _detail;

    public bool HasDetail => Detail is not null;

    [NotifyPropertyChangedFor(nameof(IsAllTab), nameof(IsExpiringTab), nameof(ShowExpiredPlayers), nameof(ShowSubscriptionRows), nameof(ShowFilters), nameof(ShowFilterPanel))]
    [ObservableProperty] private SubscriptionsTab _tab;
    [NotifyPropertyChangedFor(nameof(ShowFilterPanel))]
    [ObservableProperty] private bool _isFilterOpen;
    [ObservableProperty] private int _endingWithin = SubscriptionRules.DefaultEndingWithin;
    [ObservableProperty] private PickerOption _statusFilter;
    [ObservableProperty] private DateTime? _startFilter;
    [ObservableProperty] private DateTime? _endFilter;
    /// <summary>True while a page is being fetched.</summary>
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    [ObservableProperty] private bool _isLoading;

    /// <summary>How many rows the last page returned; drives the empty state.</summary>
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    [ObservableProperty] private int _rowCount;

    public bool IsAllTab => Tab == SubscriptionsTab.All;

    public bool IsExpiringTab => Tab == SubscriptionsTab.Expiring;

    /// <summary>Whether the status filter and the date range apply — only on the all-subscriptions tab.</summary>
    public bool ShowFilters => Tab == SubscriptionsTab.All;

    /// <summary>True on v1's expired-players view, which lists players with nothing still running.</summary>
    public bool ShowExpiredPlayers => !IsV2 && Tab == SubscriptionsTab.Expired;

    /// <summary>Inverse of <see cref="ShowExpiredPlayers"/>, so the x:Bind has a direct backing property.</summary>
    public bool ShowSubscriptionRows => !ShowExpiredPlayers;

    /// <summary>Whether the empty state should show.</summary>
    public bool IsEmpty => !IsLoading && RowCount == 0;

    /// <summary>Labels of the two date-range filters.</summary>
    public string StartFilterLabel => Loc[IsV2 ? "Subs_Field_StartsFrom" : "Subs_Field_StartDate"];

    public string EndFilterLabel => Loc[IsV2 ? "Subs_Field_StartsTo" : "Subs_Field_ExpireDate"];

    public string StatusFilterLabel => Loc[IsV2 ? "Subs_Field_Status" : "Subs_ActiveOnly"];

    /// <summary>How many of the panel's filters (player, status, dates) are set; drives the badge.</summary>
    public int ActiveFilterCount =>
        (FilterPlayer.Selected is not null ? 1 : 0) + (StatusFilter.Name is not null ? 1 : 0)
        + (StartFilter is not null ? 1 : 0) + (EndFilter is not null ? 1 : 0);

    public bool HasActiveFilters => ActiveFilterCount > 0;

    /// <summary>Subscription rows of the current view.</summary>
    public ObservableCollection<SubscriptionRowItem> Rows { get; } = [];

    /// <summary>Players the expired view shows, which are not subscription rows at all.</summary>
    public ObservableCollection<ExpiredPlayerRowViewModel> ExpiredRows { get; } = [];

    private IReadOnlyList<PickerOption> _cards = [];

    /// <summary>
    /// Local date from the injected clock, so "today" follows the gym's local day and tests can fix
    /// it.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

    private IEnumerable<PickerOption> StatusFilterOptions()
    {
        yield return new PickerOption(0, Loc["Billing_All"]);
        if (IsV2)
        {
            // v2 status options are numbered 1 to 4 after "All" (0); Name carries the server's
            // status key, while "All" has no Name and so sends no status.
            var next = 1;
            foreach (var key in new[] { "active", "expiring", "expired", "future" })
                yield return new PickerOption(next++, Loc["Subs_Status_" + key], Name: key);
        }
        else
        {
            // On v1 the status filter is an active flag: Name "1" maps to active=true, "0" to
            // false, and "All" (null Name) to no filter.
            yield return new PickerOption(1, Loc["Subs_Status_active"], Name: "1");
            yield return new PickerOption(2, Loc["Subs_Status_inactive"], Name: "0");
        }
    }

    private void SelectTab(SubscriptionsTab tab)
    {
        // Setting the tab's IsSelected in the constructor calls back into here; the guard also
        // stops the filter resets below from each starting their own load.
        if (_suppress) return;
        _suppress = true;
        Tab = tab;
        FilterPlayer.Selected = null;
        StatusFilter = StatusFilters[0];
        StartFilter = null; EndFilter = null;
        _suppress = false;
        // The counts are raised after _suppress drops so the badge reflects the cleared filters,
        // then exactly one reset and load follow.
        OnPropertyChanged(nameof(ActiveFilterCount));
        OnPropertyChanged(nameof(HasActiveFilters));
        Pager.Reset();
        _ = LoadAsync();
    }

    private void FiltersChanged()
    {
        OnPropertyChanged(nameof(ActiveFilterCount));
        OnPropertyChanged(nameof(HasActiveFilters));
        // Badge properties are raised even while suppressed so the count stays right during a
        // batch reset; only the reload waits for the caller.
        if (_suppress) return;
        Pager.Reset();
        _ = LoadAsync();
    }

    partial void OnEndingWithinChanged(int value)
    {
        if (_suppress) return;
        Pager.Reset();
        _ = LoadAsync();
    }

    partial void OnStatusFilterChanged(PickerOption value) => FiltersChanged();

    partial void OnStartFilterChanged(DateTime? value) => FiltersChanged();

    partial void OnEndFilterChanged(DateTime? value) => FiltersChanged();

    [RelayCommand]
    private void ClearFilters()
    {
        _suppress = true;
        FilterPlayer.Selected = null;
        FilterPlayer.SearchText = "";
        StatusFilter = StatusFilters[0];
        StartFilter = null; EndFilter = null;
        _suppress = false;
        // FiltersChanged runs once after the batch, giving a single page reset and reload instead
        // of one per cleared field.
        FiltersChanged();
    }

    /// <summary>
    /// Only the date part is sent, as an ISO day; a null filter stays null and is omitted from the
    /// query.
    /// </summary>
    private static string? Day(DateTime? d) => d is { } value ? BillingMath.Iso(DateOnly.FromDateTime(value)) : null;

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Cancelling the previous load makes the last request win: an older page that arrives late
        // sees its token cancelled and returns before touching Rows, Pager or RowCount.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        IsLoading = true; Error = null;
        var today = Today;
        try
        {
            if (ShowExpiredPlayers)
            {
                // Needed only to render a renewal's name in the menu; an empty menu on a load failure does not
                // justify failing the queue, which has no dependence on it.
                if (_cards.Count == 0)
                {
                    try { _cards = (await _api.GetCardOptionsAsync(IsV2, token)).Select(c => PickerOption.Card(c, Loc)).ToList(); }
                    catch (Exception e) when (e is not OperationCanceledException) { /* renewal still works; it shows no card name */ }
                }
                var page = await _api.GetExpiredPlayersAsync(Pager.Page, Pager.PerPage, token);
                if (token.IsCancellationRequested) return;

                // Both collections are cleared so rows of the other view never linger when
                // switching between expired players and subscriptions.
                Rows.Clear();
                ExpiredRows.Clear();
                foreach (var p in page.Rows)
                    ExpiredRows.Add(new ExpiredPlayerRowViewModel(Loc, today, p, _cards)
                    {
                        CanManage = CanManage,
                        RenewCommand = RenewExpiredCommand,
                    });
                Pager.Apply(page);
                RowCount = ExpiredRows.Count;
                return;
            }

            IReadOnlyList<SubscriptionRowViewModel> rows;
            if (IsV2)
            {
                // v2 has no separate expired-players view; its expired tab is the normal list
                // filtered to status "expired", ignoring player, status and date filters.
                PageOf<SubscriptionV2> page = Tab == SubscriptionsTab.Expiring
                    ? await _api.GetExpiringSubscriptionsV2Async(EndingWithin, Pager.Page, Pager.PerPage, token)
                    : Tab == SubscriptionsTab.Expired
                        ? await _api.GetSubscriptionsV2Async(new V2SubscriptionQuery(Pager.Page, Pager.PerPage, Status: "expired"), token)
                        : await _api.GetSubscriptionsV2Async(
                            new V2SubscriptionQuery(Pager.Page, Pager.PerPage,
                                FilterPlayer.Selected?.Id, StatusFilter.Name, Day(StartFilter), Day(EndFilter)),
                            token);
                if (token.IsCancellationRequested) return;
                rows = page.Rows.Select(s => new SubscriptionRowViewModel(Loc, s)).ToList();
                Pager.Apply(page);
            }
            else
            {
                PageOf<Subscription> page;
                if (Tab == SubscriptionsTab.Expiring)
                {
                    // The legacy API has no expiring endpoint, so the queue asks for subscriptions
                    // sorted by expiry date, active only, whose expiry falls on one of the listed
                    // days, joined with commas.
                    var query = new LegacySubscriptionQuery(
                        Pager.Page, Pager.PerPage,
                        "expair_date",
                        null, true, null,
                        string.Join(",", SubscriptionRules.ExpiringDates(EndingWithin, today)));
                    page = await _api.GetSubscriptionsLegacyAsync(query, token);
                }
                else
                {
                    var query = new LegacySubscriptionQuery(
                        Pager.Page, Pager.PerPage, "-created_at",
                        FilterPlayer.Selected?.Id, StatusFilter.Name is { } active ? active == "1" : null, Day(StartFilter), Day(EndFilter));
                    page = await _api.GetSubscriptionsLegacyAsync(query, token);
                }
                if (token.IsCancellationRequested) return;
                rows = page.Rows.Select(s => new SubscriptionRowViewModel(Loc, today, s)).ToList();
                Pager.Apply(page);
            }

            ExpiredRows.Clear();
            Rows.Clear();
            foreach (var row in rows)
                Rows.Add(new SubscriptionRowItem(row, Loc, this));
            RowCount = Rows.Count;
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { if (!token.IsCancellationRequested) Error = BillingMath.ErrorMessage(e, Loc); }
        finally { if (_cts?.Token == token) IsLoading = false; }
    }

    // --- new subscription --------------------------------------------

    private SubscriptionFormViewModel Form(SubscriptionFormMode mode, SubscriptionTarget? target)
    {
        var form = new SubscriptionFormViewModel(
            _api, Loc, IsV2, Today, mode, target,
            onSaved: notice => { Notice = notice; _ = LoadAsync(); },
            close: CloseDialog,
            searchDelay: _searchDelay);
        ShowDialog(form);
        _ = form.LoadAsync();
        return form;
    }

    /// <summary>The wizard, from cold; the player is chosen inside it.</summary>
    [RelayCommand]
    private void Add()
    {
        if (CanManage) Form(SubscriptionFormMode.Create, target: null);
    }

    [RelayCommand]
    private void Renew(SubscriptionRowItem? item)
    {
        if (CanManage && item is not null) Form(SubscriptionFormMode.Renew, item.Row.Target);
    }

    [RelayCommand]
    private void RenewExpired(ExpiredPlayerRowViewModel? row)
    {
        // A player with no last subscription cannot be renewed from this row. A missing PlayerId
        // becomes 0.
        if (!CanManage || row?.Last is not { } last) return;
        Form(SubscriptionFormMode.Renew,
            new SubscriptionTarget(last.Id, last.PlayerId ?? 0, row.PlayerName,
                last.CardId, IsActive: false, last.IsSms, last.IsWhatsapp, last, last.ExpairDate));
    }

    [RelayCommand]
    private void Edit(SubscriptionRowItem? item)
    {
        if (CanModify && item is not null) Form(SubscriptionFormMode.Edit, item.Row.Target);
    }

    /// <summary>
    /// Deletion goes through a confirmation; on v2 it also warns that the invoice goes with it.
    /// </summary>
    [RelayCommand]
    private void Delete(SubscriptionRowItem? item)
    {
        if (!CanModify || item is null) return;
        var row = item.Row;
        ShowDialog(new ConfirmDialogViewModel(
            Loc["Common_ConfirmDeletion"],
            Loc.Format("Common_ConfirmDeletionMessage", Loc.Format("Subs_Entity", row.PlayerName)),
            Loc["Common_Delete"],
            async () =>
            {
                // The delete runs inside the confirm dialog's action; a failure there is formatted
                // by describe, so Notice and the reload happen only on success.
                if (IsV2) await _api.DeleteSubscriptionV2Async(row.Id);
                else await _api.DeleteSubscriptionLegacyAsync(row.Id);
                Notice = Loc["Common_Done_Delete"];
                _ = LoadAsync();
            },
            close: CloseDialog,
            describe: ex => BillingMath.ErrorMessage(ex, Loc),
            hint: IsV2 ? Loc["Subs_DeleteInvoiceHint"] : null));
    }

    [RelayCommand]
    private async Task PrintReceiptAsync(SubscriptionRowItem? item)
    {
        if (item is null) return;
        var row = item.Row; Error = null;
        try
        {
            // v2 rows with an invoice print the server's PDF in the current language; others,
            // including v2 rows without an invoice, fall back to the locally built receipt.
            if (IsV2 && row.InvoiceId is { } invoiceId)
            {
                var bytes = await _api.GetInvoicePdfAsync(invoiceId, Loc.Language, receipt: true);
                // When the invoice has no number, its id names the file instead, e.g.
                // "1234-receipt-en.pdf".
                await _docs.OpenPdfAsync(bytes, (row.InvoiceNumber ?? invoiceId.ToString(CultureInfo.InvariantCulture)) + "-receipt-" + Loc.Language + ".pdf");
                return;
            }
            _docs.Print(BuildReceipt(row));
        }
        catch (Exception e) { Error = BillingMath.ErrorMessage(e, Loc); }
    }

    /// <summary>
    /// The legacy receipt needs nothing fetched: every value it asks for is already on the row.
    /// </summary>
    public PrintableDocument BuildReceipt(SubscriptionRowViewModel row)
    {
        var user = _session.Current?.User;
        return SubscriptionRules.BuildReceipt(
            Loc, user?.Gym?.Name ?? Loc["AppName"],
            row.Id, row.PlayerName, row.PlayerPhone, row.CardName, row.Price, row.Start, row.End,
            _clock.GetLocalNow().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), user?.Name);
    }

    [RelayCommand]
    private void OpenInvoice(SubscriptionRowItem? item)
    {
        // Invoices only exist on v2; rows without an InvoiceId open nothing.
        if (!IsV2 || item?.Row.InvoiceId is not { } invoiceId) return;
        var detail = new InvoiceDetailViewModel(_api, _session, Loc, _docs, _clock, invoiceId, () =>
        {
            // Deleting from the detail also removes the invoice, so the list is stale either way.
            Detail?.Dispose();
            Detail = null;
            _ = LoadAsync();
        });
        Detail = detail;
        _ = detail.LoadAsync();
    }

    protected override void OnLanguageChanged()
    {
        foreach (var t in Tabs) t.Label = Loc["Subs_Tab_" + t.Key];
        // Keys are the invariant day counts, e.g. "7", so they can be formatted again in the new
        // language.
        foreach (var c in EndingChoices) c.Label = Loc.Format("Subs_DaysCount", c.Key);
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(StartFilterLabel));
        OnPropertyChanged(nameof(EndFilterLabel));
        OnPropertyChanged(nameof(StatusFilterLabel));
        Pager.Refresh();
        // Reloads so row text built from Loc at load time appears in the new language.
        _ = LoadAsync();
    }

    public override void Dispose()
    {
        // Cancels an in-flight load so it does not write to collections after disposal.
        _cts?.Cancel();
        FilterPlayer.Dispose();
        Detail?.Dispose();
        base.Dispose();
    }

    public enum SubscriptionsTab
    {
        All,
        Expiring,
        Expired,
    }
}
