/*
 * Drives a statistics page: a period filter (preset, from/to dates, grouping, compare) becomes a
 * query, and each filter change starts one reload. The reload fetches an overview plus several
 * series and tables from the statistics service in parallel. Each fetch runs through Section,
 * which stores its raw result in a private field, marks its own PanelState and then re-renders the
 * page through ApplyAll and the StatsPresenter helpers. A version counter and a cancellation
 * source make an older load drop its results once a newer one starts. The overview is awaited
 * first because its revenue block decides whether the money tiles, revenue chart and revenue
 * export exist.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Navigation;
using ElmeRo.Core.Overview;
using ElmeRo.Core.Platform;
using ElmeRo.Core.Statistics;

namespace ElmeRo.Core.ViewModels.Statistics;

/// <summary>Statistics page: the header (period + granularity + compare + export), the KPI
/// tiles with deltas, the charts, the per-card / debt / staff tables and the expiring batch.</summary>
public sealed partial class StatisticsViewModel : ViewModelBase, IOpensPages
{
    private readonly IStatisticsService _stats;
    private readonly ISessionContext _session;
    private readonly IFileSaver _files;
    /// <summary>
    /// Fixed at construction, so every preset range and the MaxDate clamp use this day even if the
    /// page stays open past midnight.
    /// </summary>
    private readonly DateOnly _today;
    /// <summary>
    /// Set while code itself assigns filter properties, so the change handlers neither reset the
    /// preset nor start extra reloads; Reload checks it as well.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// Bumped by each LoadPeriodAsync; a load whose captured number no longer matches is stale and
    /// must not write any state.
    /// </summary>
    private int _version;
    /// <summary>
    /// Cancellation source of the newest load; the next load and Dispose cancel it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Query of the most recently started load, not necessarily a finished one; ApplyAll takes its
    /// granularity and both exports use it.
    /// </summary>
    private StatsParams _params;
    /// <summary>
    /// After an overview fetch settles, only one of these is set: success clears the error and
    /// failure clears the overview.
    /// </summary>
    private StatsOverview? _overview;
    private Exception? _overviewError;
    /// <summary>
    /// Raw results of the last completed fetch per section, null after a failure; they are not
    /// cleared when a new load starts, so old data stays until replaced.
    /// </summary>
    private IReadOnlyList<PlayersPoint>? _players;
    private IReadOnlyList<SubscriptionsPoint>? _subs;
    private IReadOnlyList<RevenuePoint>? _revenue;
    private IReadOnlyList<ByCardRow>? _cards;
    private DebtStats? _debts;
    private IReadOnlyList<StaffRow>? _staff;

    /// <summary>Fired with the route a KPI tile points to; the host navigates.</summary>
    public event EventHandler<string>? OpenPage;

    /// <summary>Fired after <see cref="PrintCommand"/>: the host drives the platform print sheet.
    /// Core only signals.</summary>
    public event EventHandler? PrintRequested;

    /// <summary>
    /// The initial filters are written to the backing fields, not the generated properties, so no
    /// On...Changed handler fires and no load starts here; loading begins only through LoadAsync or
    /// a later filter change.
    /// </summary>
    public StatisticsViewModel(
        IStatisticsService stats, ISessionContext session, ILocalizer loc, TimeProvider clock,
        IUserPrompts prompts, IFileSaver files) : base(loc)
    {
        _stats = stats;
        _session = session;
        _files = files;
        _today = DateOnly.FromDateTime(clock.GetLocalNow().DateTime);

        // The default filters also produce the first _params, so Params and the exports have a
        // query before any load has run.
        var f = StatsDates.DefaultFilters(_today);
        _preset = f.Preset;
        _fromDate = f.Range.From.ToDateTime(TimeOnly.MinValue);
        _toDate = f.Range.To.ToDateTime(TimeOnly.MinValue);
        _groupBy = f.GroupBy;
        _compare = f.Compare;
        _params = StatsDates.ToParams(f);

        // The order of this list matters: ApplyOverview addresses these tiles by index 0 to 5, so
        // reordering or inserting here would put values under the wrong labels.
        Kpis = new ObservableCollection<KpiViewModel>
        {
            new("players", "Stats_Kpi_players", "PersonRunning20", "Accent.Brand", KpiFormat.Count, false, "players"),
            new("active", "Stats_Kpi_activePlayers", "PersonAvailable24", "Accent.Teal", KpiFormat.Count, false),
            new("new", "Stats_Kpi_newPlayers", "PersonAdd24", "Accent.Indigo", KpiFormat.Count, false),
            new("expiring", "Stats_Kpi_expiring", "CalendarClock24", "Accent.Yellow", KpiFormat.Count, false),
            new("subscriptions", "Stats_Kpi_newSubscriptions", "ReceiptMoney24", "Accent.Brand", KpiFormat.Count, false, "subscriptions"),
            new("renewals", "Stats_Kpi_renewals", "ArrowSync24", "Accent.Indigo", KpiFormat.Count, false),
        };
        // A renewal in the expiring panel changes the period figures, so it starts a fresh period
        // load; the task is discarded.
        Expiring = new ExpiringPanelViewModel(stats, loc, prompts, 10, 7);
        Expiring.Renewed += (_, _) => _ = LoadPeriodAsync();

        BuildChoices();
        Translate();
    }

    public bool IsV2 => _stats.IsV2;
    /// <summary>
    /// Upper bound for the date pickers and for the clamp in OnDateChanged: today at midnight.
    /// </summary>
    public DateTime MaxDate => _today.ToDateTime(TimeOnly.MinValue);
    public string Subtitle
    {
        get
        {
            // With a gym name the subtitle becomes "name — subtitle"; with no session, no gym or a
            // blank name only the localized subtitle is shown.
            var gym = _session.Current?.User.Gym?.Name;
            return string.IsNullOrWhiteSpace(gym) ? Loc["Stats_Subtitle"] : $"{gym} — {Loc["Stats_Subtitle"]}";
        }
    }

    public ObservableCollection<KpiViewModel> Kpis { get; }
    public ExpiringPanelViewModel Expiring { get; }
    /// <summary>Populated only when the overview carries the revenue block.</summary>
    public ObservableCollection<KpiViewModel> MoneyKpis { get; } = [];

    /// <summary>Panels keyed by purpose: each chart/table has its own loading/empty/error state.</summary>
    public PanelState PlayersState { get; } = new();
    public PanelState SubscriptionsState { get; } = new();
    public PanelState RevenueState { get; } = new();
    public PanelState CardsState { get; } = new();
    public PanelState DebtsState { get; } = new();
    public PanelState StaffState { get; } = new();

    [ObservableProperty] private IReadOnlyList<Choice<PresetKey>> _presetChoices = [];
    [ObservableProperty] private IReadOnlyList<Choice<GroupBy>> _groupByChoices = [];
    [ObservableProperty] private IReadOnlyList<Choice<string>> _exportSections = [];
    [ObservableProperty] private PresetKey _preset;
    [ObservableProperty] private DateTime _fromDate;
    [ObservableProperty] private DateTime _toDate;
    [ObservableProperty] private GroupBy _groupBy;
    [ObservableProperty] private bool _compare;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string? _error;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNote))] private string? _note;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))] private string? _notice;
    [ObservableProperty] private bool _noticeIsError;
    [ObservableProperty] private bool _showMoney;
    [ObservableProperty] private ChartData _playersChart = ChartData.Empty;
    [ObservableProperty] private ChartData _subscriptionsChart = ChartData.Empty;
    [ObservableProperty] private ChartData _revenueChart = ChartData.Empty;
    [ObservableProperty] private IReadOnlyList<CardShareRow> _cardRows = [];
    [ObservableProperty] private IReadOnlyList<DebtorItem> _debtors = [];
    [ObservableProperty] private string _debtsOutstanding = "—";
    [ObservableProperty] private string _debtorsCount = "—";
    [ObservableProperty] private IReadOnlyList<StaffItem> _staffRows = [];

    /// <summary>
    /// Both capability flags are read from the service on every access and are not cached here.
    /// </summary>
    public bool ShowStaff => _stats.SupportsStaff;
    public bool CanExportPdf => _stats.SupportsPdf;
    public bool HasError => !string.IsNullOrEmpty(Error);
    public bool HasNote => !string.IsNullOrEmpty(Note);
    public bool HasNotice => !string.IsNullOrEmpty(Notice);
    public bool HasDebtors => Debtors.Count > 0;

    /// <summary>The current query.</summary>
    public StatsParams Params => _params;

    /// <summary>
    /// Built fresh on each read from the bound properties; the dates lose their time part and pass
    /// through Normalized before LoadPeriodAsync turns them into params.
    /// </summary>
    public StatsFilters Filters => new(
        Preset,
        new DateRange(DateOnly.FromDateTime(FromDate), DateOnly.FromDateTime(ToDate)).Normalized(),
        GroupBy, Compare);

    // ── live query ───────────────────────────────────────────────────────────

    partial void OnPresetChanged(PresetKey value)
    {
        // A preset set by OnDateChanged under suppression returns here, so a manual date edit
        // stays Custom and only one reload runs.
        if (_suppress) return;
        if (value != PresetKey.Custom)
        {
            // A named preset rewrites both dates under suppression, so OnDateChanged neither flips
            // the preset back to Custom nor reloads once per date, and exactly one reload follows
            // below. Choosing Custom keeps the current dates and just reloads.
            var range = StatsDates.PresetRange(value, _today);
            _suppress = true;
            FromDate = range.From.ToDateTime(TimeOnly.MinValue);
            ToDate = range.To.ToDateTime(TimeOnly.MinValue);
            _suppress = false;
        }
        Reload();
    }

    partial void OnFromDateChanged(DateTime value) => OnDateChanged();

    partial void OnToDateChanged(DateTime value) => OnDateChanged();

    partial void OnGroupByChanged(GroupBy value) => Reload();

    partial void OnCompareChanged(bool value) => Reload();

    /// <summary>
    /// The export menu offers revenue only while ShowMoney is on, so it is rebuilt on every switch.
    /// </summary>
    partial void OnShowMoneyChanged(bool value) => BuildExportSections();

    /// <summary>
    /// HasDebtors has no notify attribute, so its change is raised whenever Debtors is replaced.
    /// </summary>
    partial void OnDebtorsChanged(IReadOnlyList<DebtorItem> value) => OnPropertyChanged(nameof(HasDebtors));

    private void OnDateChanged()
    {
        // Also reached when OnPresetChanged or this method assigns the dates itself; those
        // re-entries stop here.
        if (_suppress) return;
        _suppress = true;
        // Dates past today are clamped; for example, a To two days ahead becomes today.
        if (FromDate > MaxDate) FromDate = MaxDate;
        if (ToDate > MaxDate) ToDate = MaxDate;
        // Any manual date edit makes the preset Custom; OnPresetChanged sees the suppression flag
        // and does nothing.
        Preset = PresetKey.Custom;
        _suppress = false;
        Reload();
    }

    /// <summary>
    /// Fire-and-forget: Section handles failures, and the version check sorts out overlapping
    /// loads.
    /// </summary>
    private void Reload() { if (!_suppress) _ = LoadPeriodAsync(); }

    /// <summary>First load: the period AND the expiring batch together.</summary>
    [RelayCommand]
    public Task LoadAsync() => Task.WhenAll(LoadPeriodAsync(), Expiring.LoadAsync());

    [RelayCommand] private Task RefreshAsync() { _stats.Invalidate(); return LoadAsync(); }

    public async Task LoadPeriodAsync()
    {
        // The previous load is cancelled first, so its pending sections end quietly in Section.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        var ct = cts.Token;
        // Current compares this load's captured number with the field, so it turns false as soon
        // as another load starts, even before cancellation reaches the service.
        var version = ++_version;
        bool Current() => version == _version;
        // Recomputed from Filters at every load, so _params always matches the latest started
        // query.
        var p = _params = StatsDates.ToParams(Filters);
        IsBusy = true;

        // Tiles show loading only before the first overview arrives; on later reloads they keep
        // the old values until ApplyOverview replaces them.
        foreach (var k in Kpis.Concat(MoneyKpis)) k.IsLoading = _overview is null;
        PlayersState.Begin();
        SubscriptionsState.Begin();
        CardsState.Begin();
        DebtsState.Begin();
        // Without staff support the staff panel is cleared and no request is made. The revenue
        // panel is not begun here, because whether it is needed is known only after the overview
        // arrives.
        if (ShowStaff) StaffState.Begin(); else StaffState.Clear();

        // The charts do NOT branch on IsV2. Cancelled or stale completions must not touch state.
        var overviewTask = Section(() => _stats.GetOverviewAsync(p, ct),
            o => { _overview = o; _overviewError = null; },
            ex => { _overview = null; _overviewError = ex; }, null, Current);
        var playersTask = Section(() => _stats.GetPlayersSeriesAsync(p, ct),
            r => _players = r, _ => _players = null, PlayersState, Current);
        var subsTask = Section(() => _stats.GetSubscriptionsSeriesAsync(p, ct),
            r => _subs = r, _ => _subs = null, SubscriptionsState, Current);
        var cardsTask = Section(() => _stats.GetByCardAsync(p, ct),
            r => _cards = r, _ => _cards = null, CardsState, Current);
        var debtsTask = Section(() => _stats.GetDebtsAsync(p, ct),
            r => _debts = r, _ => _debts = null, DebtsState, Current);
        var staffTask = ShowStaff
            ? Section(() => _stats.GetStaffAsync(p, ct), r => _staff = r, _ => _staff = null, StaffState, Current)
            : Task.CompletedTask;           // the backend has no staff rollup

        // The overview is awaited alone while the other sections keep running; some may already
        // have rendered through ApplyAll.
        await overviewTask;
        // A stale load leaves IsBusy alone: the newer load has already set it and clears it
        // itself.
        if (!Current()) return;

        // The revenue block comes from the overview, so the revenue tab is decided here.
        ShowMoney = _overview?.Revenue is not null;
        // For example, an overview without a revenue block hides the money tab, drops any earlier
        // revenue series and clears its panel, so neither ApplyAll nor the revenue export sees old
        // money data.
        var revenueTask = Task.CompletedTask;
        if (ShowMoney)
        {
            RevenueState.Begin();
            revenueTask = Section(() => _stats.GetRevenueSeriesAsync(p, ct), r => _revenue = r,
                _ => _revenue = null, RevenueState, Current);
        }
        else
        {
            _revenue = null;
            RevenueState.Clear();
        }

        // The tiles are rendered now so they do not wait for the slower series.
        ApplyOverview();
        // Every awaited section re-checks the version — nothing may be applied for a stale query.
        await Task.WhenAll(playersTask, subsTask, cardsTask, debtsTask, staffTask, revenueTask);
        // The final full render happens once every section has settled, and only the still-current
        // load clears IsBusy.
        if (!Current()) return;
        ApplyAll();
        IsBusy = false;
    }

    /// <summary>One tracked section: load the data, publish it via <paramref name="ok"/> and go
    /// Content/Empty, or Fail on an error. Cancelled or stale completions end quietly and never
    /// touch state; otherwise the page is re-rendered with one <see cref="ApplyAll"/>.</summary>
    private async Task Section<T>(Func<Task<T>> load, Action<T> ok, Action<Exception>? fail,
        PanelState? state, Func<bool> current)
    {
        // The load delegate is invoked inside the try, so an exception thrown before its first
        // await is handled like a later fault.
        try
        {
            var data = await load();
            // A result that arrives after a newer load started is dropped before ok can overwrite
            // the newer query's fields.
            if (!current()) return;
            ok(data);
            // For example, an empty list gives the Empty state and a list with rows gives Content;
            // a non-collection result such as the debt stats counts as empty only when null.
            state?.Succeed(IsEmpty(data));
        }
        catch (OperationCanceledException) when (!current() || _cts?.IsCancellationRequested == true)
        {
            return;                                // superseded by a newer load: no state, no render
        }
        catch (Exception ex)
        {
            // Reached for any other failure, including a cancellation of the current load whose
            // token was not cancelled (for example, one raised inside the service), so that panel
            // shows an error rather than staying in loading.
            if (!current()) return;
            // The overview section has no PanelState; its failure surfaces through _overviewError
            // and the page-level Error.
            fail?.Invoke(ex);
            state?.Fail(Loc["Stats_LoadError"]);
        }
        // Runs after success and after a handled failure alike, so each section completion
        // re-renders the page with whatever has arrived so far.
        if (current()) ApplyAll();                 // the card/debt/staff tables render off these fields
    }

    /// <summary>
    /// Only ICollection is counted, so an empty sequence that is not a collection is treated as
    /// content.
    /// </summary>
    private static bool IsEmpty(object? v) => v is null || (v is System.Collections.ICollection c ? c.Count == 0 : false);

    private void ApplyAll()
    {
        // The tiles are re-rendered too, so they pick up sparkline series as those arrive.
        ApplyOverview();
        var gran = _params.Granularity;
        PlayersChart = StatsPresenter.PlayersChart(_players, gran, Loc);
        SubscriptionsChart = StatsPresenter.SubscriptionsChart(_subs, gran, Loc);
        // While the money block is hidden, the revenue chart is blanked whatever series is stored.
        RevenueChart = ShowMoney ? StatsPresenter.RevenueChart(_revenue, gran, Loc) : ChartData.Empty;
        CardRows = StatsPresenter.CardRows(_cards, ShowMoney, Loc);
        // Successful but empty → Empty state, never Error.
        if (CardsState.ShowContent && CardRows.Count == 0) CardsState.Succeed(true);
        Debtors = StatsPresenter.Debtors(_debts, Loc);
        DebtsOutstanding = Formatters.Money(_debts?.Outstanding, Loc);
        DebtorsCount = Formatters.Count(_debts?.DebtorsCount, Loc);
        StaffRows = StatsPresenter.Staff(_staff, ShowMoney, Loc);
    }

    private void ApplyOverview()
    {
        var o = _overview;
        // prev and vs stay null unless Compare is on, so otherwise no delta or "vs previous"
        // caption can appear.
        var prev = Compare ? o?.Previous : null;
        var vs = Compare ? Loc["Stats_VsPrevious"] : null;

        // Loud, retryable, NEVER "0 this period".
        Error = _overviewError is null ? null : $"{Loc["Stats_LoadError"]}. {Loc["Stats_LoadErrorHint"]}";
        // The note appears only when the overview reports Estimated; IsV2 chooses between the two
        // wordings.
        Note = o?.Estimated == true ? (IsV2 ? Loc["Stats_Estimated"] : Loc["Stats_LegacyNote"]) : null;

        // One tile: its value, the optional delta against the previous period and the sparkline.
        void Tile(KpiViewModel k, decimal? v, bool hasDelta = false, decimal? prevValue = null,
            IReadOnlyList<double>? spark = null)
        {
            // With no overview, whether still pending or failed, the value is null rather than
            // zero.
            k.Set(o is null ? null : v, Loc);
            // For example, with Compare on, hasDelta true, a current 12 and a previous 10,
            // DeltaPct receives 12 and 10 and the tile shows that delta with the caption; tiles
            // without hasDelta never show one.
            k.SetDelta(Compare && hasDelta && o is not null,
                StatsDates.DeltaPct(v, prevValue), vs);
            k.Spark = spark ?? [];
            // Loading stops once the overview has either arrived or failed; while it is pending
            // the tile keeps its loading state.
            if (o is not null || _overviewError is not null) k.IsLoading = false;
        }

        // Indexes follow the construction order of Kpis; total, active and expiring carry no
        // delta.
        Tile(Kpis[0], o?.Players.Total);
        Tile(Kpis[1], o?.Players.Active,
            spark: StatsPresenter.Spark(_players, r => r.Active));
        Tile(Kpis[2], o?.Players.New, hasDelta: true, prevValue: prev?.Players?.New,
            spark: StatsPresenter.Spark(_players, r => r.New));
        Tile(Kpis[3], o?.Players.Expiring7d);
        Tile(Kpis[4], o?.Subscriptions.New, hasDelta: true, prevValue: prev?.Subscriptions?.New,
            spark: StatsPresenter.Spark(_subs, r => r.New));
        Tile(Kpis[5], o?.Subscriptions.Renewals, hasDelta: true, prevValue: prev?.Subscriptions?.Renewals,
            spark: StatsPresenter.Spark(_subs, r => r.Renewals));

        var rev = o?.Revenue;
        var prevRev = prev?.Revenue;
        // The money tiles follow the overview's revenue block; Collected is shown exactly when present.
        List<string> keys = rev is null ? [] : ["revenue", "sales", "purchases", "net"];
        if (rev?.Collected is not null) keys.Add("collected");
        if (rev is not null) keys.Add("debts");
        // Tiles are rebuilt only when the key sequence changes, so an ordinary reload updates the
        // existing tiles in place; new tiles get their labels from TranslateKpis.
        if (!MoneyKpis.Select(k => k.Key).SequenceEqual(keys))
        {
            MoneyKpis.Clear();
            foreach (var key in keys) MoneyKpis.Add(MoneyKpi(key));
            TranslateKpis();
        }
        // With no revenue block MoneyKpis is now empty, and the export menu follows through
        // OnShowMoneyChanged.
        if (rev is null) return;
        foreach (var k in MoneyKpis)
        {
            // Each money tile gets a delta against the previous period's revenue block and a
            // sparkline over the revenue series.
            void MoneyTile(decimal? v, decimal? pv, Func<RevenuePoint, decimal> spark) =>
                Tile(k, v, hasDelta: true, prevValue: pv,
                    StatsPresenter.Spark(_revenue, spark));
            switch (k.Key)
            {
                case "revenue": MoneyTile(rev.Subscriptions, prevRev?.Subscriptions, x => x.Subscriptions); break;
                case "sales": MoneyTile(rev.Sales, prevRev?.Sales, x => x.Sales); break;
                case "purchases": MoneyTile(rev.Purchases, prevRev?.Purchases, x => x.Purchases); break;
                case "net": MoneyTile(rev.Net, prevRev?.Net, x => x.Net); break;
                // A revenue point without Collected counts as 0 in the sparkline.
                case "collected": MoneyTile(rev.Collected, prevRev?.Collected, x => x.Collected ?? 0); break;
                // Outstanding debt gets neither a delta nor a sparkline.
                case "debts": Tile(k, rev.DebtsOutstanding); break;
            }
        }
        // This call is cheap on repeat, because BuildExportSections replaces the list only when it
        // differs.
        BuildExportSections();
    }

    /// <summary>Money tile definitions by key.</summary>
    private static KpiViewModel MoneyKpi(string key) => key switch
    {
        "revenue" => new KpiViewModel(key, "Stats_Kpi_subscriptionRevenue", "Money24", "Accent.Brand", KpiFormat.Money, false),
        "sales" => new KpiViewModel(key, "Stats_Kpi_sales", "Cart24", "Accent.Teal", KpiFormat.Money, false, "sales"),
        "purchases" => new KpiViewModel(key, "Stats_Kpi_purchases", "Receipt24", "Accent.Grape", KpiFormat.Money, true, "purchases"),
        "net" => new KpiViewModel(key, "Stats_Kpi_net", "ArrowTrendingLines24", "Accent.Green", KpiFormat.Money, false),
        "collected" => new KpiViewModel(key, "Stats_Kpi_collected", "Wallet24", "Accent.Cyan", KpiFormat.Money, false),
        _ => new KpiViewModel(key, "Stats_Kpi_debtsOutstanding", "Warning24", "Accent.Red", KpiFormat.Money, true, "debts"),
    };

    [RelayCommand]
    private void Open(KpiViewModel? kpi)
    {
        // Tiles without a link do nothing; the host receives the route string and navigates.
        if (kpi?.Link is { } link) OpenPage?.Invoke(this, link);
    }

    // ── export (CSV / PDF) ───────────────────────────────────────────────────

    /// <summary>The table (headers + rows) of one export section. Null = unavailable. Card names
    /// fall back to the id.</summary>
    public CsvTable? BuildTable(string section)
    {
        string L(string k) => Loc[k];
        switch (section)
        {
            // Each row holds the label, the tile's value and, only when the tile shows a delta,
            // that delta, so the export matches the screen.
            case "kpis":
                return new CsvTable([L("Stats_Col_metric"), L("Stats_Col_value"), L("Stats_Col_change")],
                    Kpis.Concat(MoneyKpis).Select(k => (IReadOnlyList<object?>)
                        [k.Label, k.Value, k.ShowDelta ? k.Delta : null]).ToList());
            case "players":
                // Series exports read the cached raw points of the last completed load; an absent
                // series gives no rows, which ExportCsvAsync reports as no data.
                return new CsvTable([L("Stats_Col_date"), L("Stats_Series_new"), L("Stats_Series_active"), L("Stats_Series_expired")],
                    (_players ?? Array.Empty<PlayersPoint>()).Select(r => (IReadOnlyList<object?>)
                        [r.Bucket, r.New, r.Active, r.Expired]).ToList());
            case "subscriptions":
                return new CsvTable([L("Stats_Col_date"), L("Stats_Series_newSubscriptions"), L("Stats_Series_renewals")],
                    (_subs ?? Array.Empty<SubscriptionsPoint>()).Select(r => (IReadOnlyList<object?>)
                        [r.Bucket, r.New, r.Renewals]).ToList());
            case "revenue":
                // Null while ShowMoney is off, like an unknown section.
                return ShowMoney
                    ? new CsvTable([L("Stats_Col_date"), L("Stats_Series_subscriptions"), L("Stats_Series_sales"),
                        L("Stats_Series_purchases"), L("Stats_Series_courses"), L("Stats_Series_collected"),
                        L("Stats_Series_net")],
                        (_revenue ?? Array.Empty<RevenuePoint>()).Select(r => (IReadOnlyList<object?>)
                            [r.Bucket, r.Subscriptions, r.Sales, r.Purchases, r.Courses, r.Collected, r.Net]).ToList())
                    : null;
            case "cards":
                var cardHeaders = new List<string> { L("Stats_Col_card"), L("Stats_Col_count"), L("Stats_Col_share") };
                // The revenue column is added to the headers and to each row under the same
                // ShowMoney test, so both keep the same width.
                if (ShowMoney) cardHeaders.Add(L("Stats_Col_revenue"));
                return new CsvTable(cardHeaders,
                    (_cards ?? Array.Empty<ByCardRow>()).Select(r => (IReadOnlyList<object?>)
                    [
                        r.Card.Name ?? (object)r.Card.Id, r.Count, r.SharePct,
                        .. ShowMoney ? new object?[] { r.Revenue } : [],
                    ]).ToList());
            // Only the top debtors carried by the debt stats are exported, not every debtor.
            case "debts":
                return new CsvTable([L("Stats_Col_player"), L("Stats_Col_phone"), L("Stats_Col_remaining")],
                    (_debts?.Top ?? []).Select(r => (IReadOnlyList<object?>)[r.Player.Name, r.Player.Phone, r.Remaining]).ToList());
            case "staff":
                return ShowStaff ? new CsvTable([L("Stats_Col_staff"), L("Stats_Col_subscriptionsCreated"),
                        L("Stats_Col_playersCreated"), L("Stats_Col_coursesCreated")],
                        (_staff ?? Array.Empty<StaffRow>()).Select(r => (IReadOnlyList<object?>)
                            [r.User.Name, r.SubscriptionsCreated, r.PlayersCreated, r.CoursesCreated]).ToList())
                    : null;
        }
        // Unknown section keys return null, just like unavailable sections.
        return null;
    }

    /// <summary>CSV export through the shared saver. A null section is ignored.</summary>
    [RelayCommand]
    public async Task ExportCsvAsync(string? section)
    {
        if (section is null) return;
        var table = BuildTable(section);
        // An unavailable section and an empty one both show the same no-data notice, marked as an
        // error.
        if (table is null || table.Rows.Count == 0)
        {
            Show(Loc["Stats_NoData"], error: true);
            return;
        }
        var csv = StatsCsv.ToCsv(table.Headers, table.Rows);
        try
        {
            // The file name is built from the section and the range of the latest started query.
            var path = await _files.SaveAsync(StatsCsv.ToBytes(csv),
                StatsCsv.FileName(section, _params.Range, "csv"), Loc["Stats_ExportCsv"], "csv");
            // A null path produces no notice at all.
            if (path is not null) Show(Loc.Format("Stats_ExportSaved", path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become a notice; any other exception propagates out of
            // the command.
            Show(Loc["Stats_ExportFailed"], error: true);
        }
    }

    /// <summary>Asks the host to print the page; Core just signals.</summary>
    [RelayCommand]
    private void Print() => PrintRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>PDF from the backend; the saved file is also opened — the platform service owns
    /// open-vs-share.</summary>
    [RelayCommand]
    public async Task ExportPdfAsync()
    {
        // The service renders the PDF for _params, not from the tables on screen.
        if (!CanExportPdf) return;
        IsBusy = true;
        try
        {
            var bytes = await _stats.GetPdfAsync(_params);
            var path = await _files.SaveAsync(bytes, $"statistics-{_params.From}_{_params.To}.pdf",
                Loc["Stats_ExportPdf"], "pdf");
            // Open runs only when the saver returned a path.
            if (path is not null)
            {
                Show(Loc.Format("Stats_ExportSaved", path));
                _files.Open(path);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every failure except cancellation becomes a notice; a cancellation propagates, and
            // IsBusy is still reset by finally.
            Show(Loc["Stats_ExportFailed"], error: true);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand] private void DismissNotice() => Notice = null;

    private void Show(string message, bool error = false)
    {
        // NoticeIsError is set before Notice, so anything reacting to the notice already sees the
        // right flag.
        NoticeIsError = error;
        Notice = message;
    }

    private void BuildChoices()
    {
        // Custom is appended after the named presets, and each label key is built from
        // StatsDates.WebKey of the preset.
        PresetChoices = StatsDates.Presets.Append(PresetKey.Custom)
            .Select(p => new Choice<PresetKey>(p, Loc["Stats_Preset_" + StatsDates.WebKey(p)])).ToList();
        // Grouping labels use the enum member name in lower case as the key suffix, so renaming a
        // member changes its localization key.
        GroupByChoices = Enum.GetValues<GroupBy>()
            .Select(g => new Choice<GroupBy>(g, Loc["Stats_GroupBy_" + g.ToString().ToLowerInvariant()])).ToList();
        BuildExportSections();
    }

    /// <summary>Export menu: revenue only when the money block is shown, staff only when the
    /// backend supports it.</summary>
    private void BuildExportSections()
    {
        var sections = new List<Choice<string>>
        {
            new("kpis", Loc["Stats_Section_kpis"]),
            new("players", Loc["Stats_Chart_players"]),
            new("subscriptions", Loc["Stats_Chart_subscriptions"]),
        };
        if (ShowMoney) sections.Add(new("revenue", Loc["Stats_Chart_revenue"]));
        sections.Add(new("cards", Loc["Stats_Chart_byCard"]));
        sections.Add(new("debts", Loc["Stats_Chart_debts"]));
        if (ShowStaff) sections.Add(new("staff", Loc["Stats_Chart_staff"]));
        // The list is replaced only when a value or label differs, so repeated calls raise no
        // change notification.
        if (!ExportSections.Select(c => (c.Value, c.Label)).SequenceEqual(sections.Select(c => (c.Value, c.Label))))
            ExportSections = sections;
    }

    /// <summary>Re-resolve the KPI labels of every live metric row (base + money) — part of the
    /// language switch.</summary>
    private void TranslateKpis()
    {
        // Money tiles are included because they come and go with the revenue block and must be
        // labelled when added.
        foreach (var k in Kpis.Concat(MoneyKpis)) k.Label = Loc[k.LabelKey];
    }

    private void Translate()
    {
        TranslateKpis();
        // Subtitle is computed, so only a change notice is needed.
        OnPropertyChanged(nameof(Subtitle));
    }

    protected override void OnLanguageChanged()
    {
        // The choice lists are rebuilt with new labels; raising Preset and GroupBy lets bound
        // pickers find their selection again in the new lists.
        BuildChoices();
        OnPropertyChanged(nameof(Preset));
        OnPropertyChanged(nameof(GroupBy));
        Translate();
        // The presenters and formatters take Loc, so re-running them switches charts, tables and
        // amounts to the new language from cached data without a reload.
        ApplyAll();
        // A panel that failed stays failed but gets its error text again in the new language.
        foreach (var s in new[] { PlayersState, SubscriptionsState, RevenueState, CardsState, DebtsState, StaffState })
            if (s.Error is not null) s.Fail(Loc["Stats_LoadError"]);
    }

    public override void Dispose()
    {
        // Cancelling the current load makes its pending sections end quietly through the
        // cancellation filter in Section.
        _cts?.Cancel();
        Expiring.Dispose();
        base.Dispose();
    }
}
