/*
 * Builds the home overview for the current month. Loading starts the expiring panel and four
 * statistics requests (overview, subscriptions series, by-card and debts) in parallel. Each
 * request stores its result or failure in a field and then calls Apply, which rebuilds the KPI
 * cards, the subscriptions chart and the card rows from everything stored so far. A version
 * counter ties each batch of requests to one load, so results from an older load are dropped once
 * a newer load starts. Navigation only raises OpenPage with a page key, and a language change
 * retranslates labels and reruns Apply on the stored results.
 */
using System.Collections;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Navigation;
using ElmeRo.Core.Platform;
using ElmeRo.Core.Statistics;
using ElmeRo.Core.ViewModels.Statistics;

namespace ElmeRo.Core.ViewModels;

/// <summary>
/// The shell's default page: a month KPI grid, quick actions, and the month charts, all from
/// the statistics endpoint.
/// </summary>
public sealed partial class OverviewViewModel : ViewModelBase, IOpensPages
{
    private readonly IStatisticsService _stats;
    private readonly ISessionContext _session;
    private readonly StatsParams _params;
    /// <summary>
    /// Each summary load increments this and captures the value, and a request's callbacks only run
    /// while that value still matches, so a slow older response cannot overwrite newer data.
    /// </summary>
    private int _version;
    private StatsOverview? _overview;
    private Exception? _overviewError;
    private IReadOnlyList<SubscriptionsPoint>? _subs;
    private IReadOnlyList<ByCardRow>? _cards;
    private DebtStats? _debts;
    /// <summary>
    /// Set when the debts request finishes, whether it succeeded or failed, so the debtors card
    /// stops loading even when there is no count to show.
    /// </summary>
    private bool _debtsDone;

    public OverviewViewModel(
        IStatisticsService stats,
        ISessionContext session,
        ILocalizer loc,
        TimeProvider clock,
        IUserPrompts prompts)
        : base(loc)
    {
        _stats = stats;
        _session = session;
        // The window is computed once, at construction, from the clock's local date, so later
        // loads keep using this month range.
        DateOnly today = DateOnly.FromDateTime(clock.GetLocalNow().DateTime);
        _params = new StatsParams(StatsDates.PresetRange(PresetKey.ThisMonth, today), Granularity.Day, true);

        // The initial grid holds only cards that need no revenue data, with debtors last; Apply
        // inserts the money cards before debtors when revenue becomes visible.
        Kpis =
        [
            new KpiViewModel(
                "players",
                "Stats_Kpi_players",
                "PersonRunning20",
                "Accent.Brand",
                KpiFormat.Count,
                link: "players"),
            new KpiViewModel("active", "Stats_Kpi_activePlayers", "PersonAvailable24", "Accent.Teal", KpiFormat.Count),
            new KpiViewModel(
                "expiring",
                "Stats_Kpi_expiring",
                "CalendarClock24",
                "Accent.Yellow",
                KpiFormat.Count),
            new KpiViewModel(
                "subscriptions",
                "Home_SoldThisMonth",
                "ReceiptMoney24",
                "Accent.Indigo",
                KpiFormat.Count,
                link: "subscriptions"),
            new KpiViewModel(
                "debtors",
                "Stats_Kpi_debtors",
                "Money24",
                "Accent.Red",
                KpiFormat.Count,
                link: "debts"),
        ];
        QuickActions =
        [
            new QuickActionViewModel("addPlayer", "Home_Action_addPlayer", "PersonAdd24", "players"),
            new QuickActionViewModel(
                "addSubscription",
                "Home_Action_addSubscription",
                "ReceiptMoney24",
                "subscriptions"),
            new QuickActionViewModel("recordPayment", "Home_Action_recordPayment", "MoneyHand24", "handPays"),
            new QuickActionViewModel("addDebt", "Home_Action_addDebt", "Money24", "debts"),
        ];

        Expiring = new ExpiringPanelViewModel(stats, loc, prompts, 5, 7);
        // A renewal reloads only the summary blocks; the task is discarded because Run catches its
        // own exceptions.
        Expiring.Renewed += (_, _) => _ = LoadSummaryAsync();
        Translate();
    }

    public ObservableCollection<KpiViewModel> Kpis { get; }
    public ObservableCollection<QuickActionViewModel> QuickActions { get; }
    public ExpiringPanelViewModel Expiring { get; }
    /// <summary>
    /// The current window.
    /// </summary>
    public StatsParams Params => _params;

    // Name and gym come from the session, not the shell.
    public string Title =>
        Loc.Format("Overview_Title", _session.Current?.User.Name ?? "");

    public string? Subtitle => _session.Current?.User.Gym?.Name;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    public PanelState SubscriptionsState { get; } = new();

    public PanelState CardsState { get; } = new();

    [ObservableProperty] private bool _showMoney;
    [ObservableProperty] private ChartData _subscriptionsChart = ChartData.Empty;
    [ObservableProperty] private IReadOnlyList<CardShareRow> _cardRows = [];
    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>Fires with the page key; the shell resolves it.</summary>
    public event EventHandler<string>? OpenPage;

    /// <summary>
    /// The summary and the expiring panel load side by side, and the returned task completes when
    /// both are done.
    /// </summary>
    [RelayCommand]
    public Task LoadAsync() => Task.WhenAll(LoadSummaryAsync(), Expiring.LoadAsync());

    [RelayCommand]
    private Task RefreshAsync()
    {
        // The statistics service is invalidated before the reload starts, so the reload begins
        // from that reset state.
        _stats.Invalidate();
        return LoadAsync();
    }

    private async Task LoadSummaryAsync()
    {
        int version = ++_version;
        foreach (KpiViewModel kpi in Kpis)
        {
            // Cards show a loading state only while no overview is stored; on a refresh, the
            // previous values stay visible until the new ones arrive.
            kpi.IsLoading = _overview is null;
        }

        SubscriptionsState.Begin();
        CardsState.Begin();

        // The overview and debts requests pass no PanelState, so their outcome shows only through
        // the fields that Apply reads. Every completion calls Apply, so the page fills in piece by
        // piece as responses arrive.
        await Task.WhenAll(
            Run(() => _stats.GetOverviewAsync(_params), o =>
                {
                    _overview = o;
                    _overviewError = null;
                },
                ex =>
                {
                    _overview = null;
                    _overviewError = ex;
                },
                null,
                Current),
            Run(() => _stats.GetSubscriptionsSeriesAsync(_params), r => _subs = r, _ => _subs = null,
                SubscriptionsState, Current),
            Run(() => _stats.GetByCardAsync(_params), r => _cards = r, _ => _cards = null, CardsState, Current),
            Run(() => _stats.GetDebtsAsync(_params), d =>
                {
                    _debts = d;
                    _debtsDone = true;
                },
                _ =>
                {
                    _debts = null;
                    _debtsDone = true;
                },
                null,
                Current));

        // Captures this load's version; Run checks it after each await.
        bool Current() => version == _version;
    }

    private async Task Run<T>(
        Func<Task<T>> load,
        Action<T> ok,
        Action<Exception> fail,
        PanelState? state,
        Func<bool> current)
    {
        try
        {
            T result = await load();
            // A stale result is dropped before it touches any field or panel state.
            if (!current())
            {
                return;
            }

            ok(result);
            // The panel counts as empty when the result is null or an empty collection. For
            // example, a by-card list with zero rows calls Succeed(true).
            state?.Succeed(result is null or ICollection { Count: 0 });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!current())
            {
                return;
            }

            fail(ex);
            state?.Fail(Loc["Stats_LoadError"]);
        }

        if (current())
        {
            Apply();
        }
    }

    private void Apply()
    {
        StatsOverview? o = _overview;
        PreviousBlocks? previous = o?.Previous;
        string vs = Loc["Stats_VsPrevious"];
        // Only an overview failure sets the page error; other failures show through their panel
        // states or leave cards blank.
        Error = _overviewError is null ? null : Loc["Stats_LoadError"] + ". " + ApiErrors.Describe(_overviewError, Loc);
        ShowMoney = o?.Revenue is not null;
        // Money cards only when the session can see revenue. Rebuild the set only when it
        // actually changes, so a resize or a language switch does not empty and refill the grid.
        List<string> wantedKeys = ["players", "active", "expiring", "subscriptions"];
        if (ShowMoney)
        {
            wantedKeys.AddRange(["revenue", "net", "debts"]);
        }

        wantedKeys.Add("debtors");
        if (!Kpis.Select(k => k.Key).SequenceEqual(wantedKeys))
        {
            // Existing card instances are reused by key, so their values survive the rebuild;
            // money cards that drop out are discarded and are created again by MoneyKpi when
            // needed.
            Dictionary<string, KpiViewModel> byKey = Kpis.ToDictionary(k => k.Key);
            Kpis.Clear();
            foreach (string key in wantedKeys)
            {
                Kpis.Add(byKey.TryGetValue(key, out KpiViewModel? kpi) ? kpi : MoneyKpi(key));
            }

            Translate();
        }

        // New plus renewals: for example, 12 new and 3 renewals give 15. In the previous block, a
        // missing part counts as 0.
        int? newSubs = o is null ? null : o.Subscriptions.New + o.Subscriptions.Renewals;
        int? prevSubs = previous?.Subscriptions is { } ps
            ? ps.New.GetValueOrDefault() + ps.Renewals.GetValueOrDefault()
            : null;

        SetKpi("players", o?.Players.Total);
        SetKpi("active", o?.Players.Active);
        SetKpi("expiring", o?.Players.Expiring7d);
        SetKpi("subscriptions", newSubs, true, prevSubs, StatsPresenter.Spark(_subs, r => r.New));
        if (o?.Revenue is { } money)
        {
            SetKpi("revenue", money.Subscriptions, true, previous?.Revenue?.Subscriptions);
            SetKpi("net", money.Net, true, previous?.Revenue?.Net);
            SetKpi("debts", money.DebtsOutstanding);
        }

        // The debtors card comes from the separate debts request, so it can fill in even while the
        // overview is missing or has failed.
        KpiViewModel debtors = Kpis.First(x => x.Key == "debtors");
        debtors.Set(_debts?.DebtorsCount, Loc);
        debtors.IsLoading = !_debtsDone;

        SubscriptionsChart = StatsPresenter.SubscriptionsChart(_subs, Granularity.Day, Loc);
        CardRows = StatsPresenter.CardRows(_cards, ShowMoney, Loc);
        // The card panel may have reported content while the presenter produced no rows, so it is
        // switched to the empty state here.
        if (CardsState.ShowContent && CardRows.Count == 0)
        {
            CardsState.Succeed(true);
        }

        void SetKpi(
            string key,
            decimal? value,
            bool hasDelta = false,
            decimal? prev = null,
            IReadOnlyList<double>? spark = null)
        {
            KpiViewModel kpi = Kpis.First(x => x.Key == key);
            // Values are only shown once an overview exists; otherwise the card is cleared.
            kpi.Set(o is not null ? value : null, Loc);
            kpi.SetDelta(hasDelta && o is not null, StatsDates.DeltaPct(value, prev), vs);
            kpi.Spark = spark ?? Array.Empty<double>();
            // While the overview is still pending, the card keeps loading. Once it arrives or
            // fails, loading ends.
            if (o is not null || _overviewError is not null)
            {
                kpi.IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Builds a money card that is added when the session can see revenue.
    /// </summary>
    private static KpiViewModel MoneyKpi(string key) => key switch
    {
        "revenue" => new KpiViewModel(key, "Stats_Kpi_subscriptionRevenue", "Money24", "Accent.Brand",
            KpiFormat.Money),
        "net" => new KpiViewModel(key, "Stats_Kpi_net", "ArrowTrendingLines24", "Accent.Green",
            KpiFormat.Money),
        _ => new KpiViewModel(key, "Stats_Kpi_debtsOutstanding", "Warning24", "Accent.Red", KpiFormat.Money,
            true, "debts"),
    };

    /// <summary>
    /// Typed navigation off a KPI card or a quick action, answered with a signal rather than
    /// a page instance. The page VM owns no other screen and does not build them.
    /// </summary>
    [RelayCommand]
    private void Open(object? target)
    {
        // A KPI without a link yields null, so clicking it opens nothing.
        string? page = target switch
        {
            KpiViewModel kpi => kpi.Link,
            QuickActionViewModel action => action.Target,
            string key => key,
            _ => null,
        };
        if (page is not null)
        {
            OpenPage?.Invoke(this, page);
        }
    }

    [RelayCommand]
    private void OpenStatistics() => OpenPage?.Invoke(this, "statistics");

    private void Translate()
    {
        foreach (KpiViewModel kpi in Kpis)
        {
            kpi.Label = Loc[kpi.LabelKey];
        }

        foreach (QuickActionViewModel action in QuickActions)
        {
            action.Label = Loc[action.LabelKey];
        }
    }

    /// <summary>
    /// Apply reruns on the stored results so that formatted values, the delta label and the error
    /// text pick up the new language. Panels that are in an error state are failed again to
    /// retranslate their message.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        Translate();
        // Title composes a localized string from the session name.
        OnPropertyChanged(nameof(Title));
        Apply();
        foreach (PanelState state in new[] { SubscriptionsState, CardsState })
        {
            if (state.Error is not null)
            {
                state.Fail(Loc["Stats_LoadError"]);
            }
        }
    }

    public override void Dispose()
    {
        // The expiring panel is created by this view model, so it is disposed here before the base
        // class.
        Expiring.Dispose();
        base.Dispose();
    }
}
