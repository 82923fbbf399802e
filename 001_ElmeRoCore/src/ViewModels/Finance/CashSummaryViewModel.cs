using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Finance;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.ViewModels.Finance;

/// <summary>
/// The cash summary for a date range: the period's moving KPIs, where the money went, and the debtors
/// behind the till now. Everything listable opens its own page.
/// </summary>
public sealed partial class CashSummaryViewModel : FinancePageViewModel
{
    private readonly IFinanceApi _api;
    private readonly TimeProvider _clock;

    /// <summary>
    /// True while the range is being set from code, so the preset sync and the reload it triggers don't
    /// run a second time for a change the control already made.
    /// </summary>
    private bool _suppress = true;
    private CashSummaryLoad? _last;

    [ObservableProperty]
    private PresetOption? _selectedPreset;

    [ObservableProperty]
    private DateTime _fromDate;

    [ObservableProperty]
    private DateTime _toDate;

    [ObservableProperty]
    private bool _hasSummary;

    [ObservableProperty]
    private bool _isBreakdownEmpty;

    [ObservableProperty]
    private bool _hasDebts;

    [ObservableProperty]
    private string? _outstandingText;

    [ObservableProperty]
    private string? _debtorsText;

    [ObservableProperty]
    private string? _openedText;

    [ObservableProperty]
    private string? _openedHint;

    [ObservableProperty]
    private bool _noDebtors;

    [ObservableProperty]
    private bool _isDebtsTruncated;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDebtsError))]
    private string? _debtsError;

    /// <summary>The date presets, custom included.</summary>
    public ObservableCollection<PresetOption> PresetOptions { get; } = [];

    /// <summary>The money out of the till, where it went.</summary>
    public ObservableCollection<BreakdownRow> Breakdown { get; } = [];

    /// <summary>The biggest debts behind the till now, capped in the engine.</summary>
    public ObservableCollection<TopDebtorRow> TopDebtors { get; } = [];

    public CashSummaryViewModel(IFinanceApi api, ISessionContext session, ILocalizer loc, TimeProvider clock)
        : base(loc, session, FinanceAction.SummaryView)
    {
        _api = api;
        _clock = clock;
        Kpis =
        [
            new FinanceTileViewModel("income", "ArrowTrendingLines24", "Accent.Teal"),
            new FinanceTileViewModel("expenses", "Receipt24", "Accent.Grape"),
            new FinanceTileViewModel("net", "Wallet24", "Accent.Brand"),
            new FinanceTileViewModel("collected", "MoneyHand24", "Accent.Indigo"),
        ];
        // The range is placed while _suppress is still true, so the initial month neither syncs
        // twice nor starts a load from the constructor; clearing it afterwards lets later picker
        // edits reload.
        SetRange(Periods.RangeOf(PeriodPreset.Month, Today));
        _suppress = false;
        Translate();
    }

    /// <summary>
    /// Local calendar day from the injected clock, so presets such as the month resolve against the
    /// user's today and tests can pin the date.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

    /// <summary>The four headline tiles, in the cash-summary grid's order.</summary>
    public IReadOnlyList<FinanceTileViewModel> Kpis { get; }

    /// <summary>Whether the debtors half failed on its own; the money half is unaffected.</summary>
    public bool HasDebtsError => !string.IsNullOrEmpty(DebtsError);

    /// <summary>"Showing the largest 500" — only read while the truncated notice is showing.</summary>
    public string DebtsTruncatedText => Loc.Format("Fin_Sum_Debts_Truncated", FinanceApi.SourceTake);

    /// <summary>The range currently filtered and displayed.</summary>
    public DateRange Range => new DateRange(DateOnly.FromDateTime(FromDate), DateOnly.FromDateTime(ToDate)).Normalized();

    /// <summary>The preset the visible range matches.</summary>
    public PeriodPreset CurrentPreset => Periods.PresetOf(Range, Today);

    private void SetRange(DateRange r)
    {
        FromDate = r.From.ToDateTime(TimeOnly.MinValue);
        ToDate = r.To.ToDateTime(TimeOnly.MinValue);
        SyncPreset();
    }

    private void SyncPreset()
    {
        // Range is normalized, so a picker left with From after To still maps to a preset or to
        // Custom rather than an inverted span.
        var current = CurrentPreset;

        // Custom joins and leaves the list as the range stops or becomes a preset, so the picker can
        // name it; the other presets stay published and the picker is how you choose them
        var hasCustom = PresetOptions.Any(o => o.Preset == PeriodPreset.Custom);
        if (current == PeriodPreset.Custom && !hasCustom)
        {
            PresetOptions.Add(new PresetOption(PeriodPreset.Custom, Loc["Fin_Sum_Preset_Custom"]));
        }
        else if (current != PeriodPreset.Custom && hasCustom)
        {
            PresetOptions.Remove(PresetOptions.First(o => o.Preset == PeriodPreset.Custom));
        }

        // Placed without firing the preset handler, or choosing a preset would come straight back here
        var suppress = _suppress;
        _suppress = true;
        SelectedPreset = PresetOptions.FirstOrDefault(o => o.Preset == current);
        _suppress = suppress;
    }

    partial void OnSelectedPresetChanged(PresetOption? value)
    {
        // Custom is only ever selected by SyncPreset to name an arbitrary range; picking it has no
        // range of its own to apply.
        if (_suppress || value is null || value.Preset == PeriodPreset.Custom)
        {
            return;
        }

        // Setting both dates fires two date handlers; suppressing them here leaves exactly one
        // load, started below.
        _suppress = true;
        SetRange(Periods.RangeOf(value.Preset, Today));
        _suppress = false;
        LoadAsync();
    }

    partial void OnFromDateChanged(DateTime value) => DatesChanged();

    partial void OnToDateChanged(DateTime value) => DatesChanged();

    /// <summary>
    /// A picker change that didn't come from SetRange is a custom range: follow it, and reload with it.
    /// </summary>
    private void DatesChanged()
    {
        // Changes made by SetRange arrive here suppressed; only a user edit of either picker
        // counts as a custom range.
        if (_suppress)
        {
            return;
        }

        SyncPreset();
        LoadAsync();
    }

    protected override async Task LoadCoreAsync(bool refresh, CancellationToken ct)
    {
        foreach (var kpi in Kpis)
        {
            kpi.IsLoading = true;
        }

        try
        {
            var load = await _api.GetCashSummaryAsync(Range, withDebts: true, ct);
            // A superseded load returns without touching state, so a slower earlier response never
            // overwrites the newer range's figures.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            _last = load;
            Apply();
        }
        catch when (!ct.IsCancellationRequested)
        {
            // On a real failure the stale load is dropped and both halves hidden before the error
            // reaches the base class; a cancellation skips this and keeps what was shown.
            _last = null;
            HasSummary = false;
            HasDebts = false;
            throw;
        }
        finally
        {
            // A cancelled load leaves the spinners on, since the load that replaced it owns them
            // now.
            if (!ct.IsCancellationRequested)
            {
                foreach (var kpi in Kpis)
                {
                    kpi.IsLoading = false;
                }
            }
        }
    }

    private void Apply()
    {
        if (_last is null)
        {
            return;
        }

        var s = _last.Summary;
        HasSummary = true;

        Kpis[0].Value = Formatters.Money(s.Income, Loc);
        Kpis[1].Value = Formatters.Money(s.Expenses, Loc);

        // Net's sign is the whole card here — its tone colours in the CardTile, and the sum adds it
        Kpis[2].Value = (s.Net < 0 ? "-" : "") + Formatters.Money(Math.Abs(s.Net), Loc);
        Kpis[2].IsNegative = s.Net < 0;

        // An older engine has no collected total
        Kpis[3].Value = s.Collected is null ? Loc["Dash"] : Formatters.Money(s.Collected.Total, Loc);
        Kpis[3].Hint = s.Collected is null ? null : FinanceText.Plural(Loc, "Fin_Sum_Kpi_CollectedHint", s.Collected.Count);

        Breakdown.Clear();
        Breakdown.Add(Row("Subscriptions", s.Subscriptions, s.SubscriptionsCount, false));
        Breakdown.Add(Row("Sales", s.Sales, s.SalesCount, false));
        Breakdown.Add(Row("Courses", s.Courses, s.CoursesCount, false));
        Breakdown.Add(Row("Purchases", s.Purchases, s.PurchasesCount, true));
        // Income of zero with no purchases means nothing to show; every row's share would be a
        // percentage of zero.
        IsBreakdownEmpty = s.Income == 0 && s.Purchases == 0;

        // The two halves are independent: a failed debts section keeps the figures and says so on its
        // own card, where the headline error would silence the money that did load
        DebtsError = _last.DebtsError is null ? null : FinanceErrors.ForLoad(_last.DebtsError, Loc);
        HasDebts = s.Debts is not null;
        IsDebtsTruncated = _last.Truncated;
        // Cleared before the null check, so a load without debts leaves no rows from the previous
        // range.
        TopDebtors.Clear();
        if (s.Debts is { } debts)
        {
            OutstandingText = Formatters.Money(debts.Outstanding, Loc);
            DebtorsText = Formatters.Number(debts.Debtors);
            OpenedText = Formatters.Money(debts.Opened.Total, Loc);
            OpenedHint = FinanceText.Plural(Loc, "Fin_Sum_Debts_OpenedHint", debts.Opened.Count);
            // A debts section may arrive with no top list; that counts as no debtors rather than
            // an error.
            foreach (var top in s.TopDebtors ?? [])
            {
                TopDebtors.Add(new TopDebtorRow(
                    top.Player.Name ?? $"#{top.Player.Id}",
                    top.Player.Phone,
                    Formatters.Money(top.Remaining, Loc),
                    FinanceText.Plural(Loc, "Fin_Sum_Debts_Count", top.Debts)));
            }

            NoDebtors = TopDebtors.Count == 0;
        }
    }

    private BreakdownRow Row(string key, decimal amount, int count, bool expense)
    {
        // Shares are of income, so purchases can exceed 100; the bar is capped at 100 while the
        // label keeps the real figure.
        var share = CashSummaryMath.PercentOf(amount, _last!.Summary.Income);
        return new BreakdownRow(
            key,
            Loc["Fin_Sum_Breakdown_" + key],
            Formatters.Money(amount, Loc),
            Math.Min(100, share),
            Loc.Format("Fin_Sum_Breakdown_Share", share),
            count > 0 ? FinanceText.Plural(Loc, "Fin_Sum_Breakdown_Count", count) : null,
            expense);
    }

    [RelayCommand]
    private void Open(string key) => RequestNavigate(key);

    protected override void Translate()
    {
        Kpis[0].Label = Loc["Fin_Sum_Kpi_Income"];
        Kpis[0].Hint = Loc["Fin_Sum_Kpi_IncomeHint"];
        Kpis[1].Label = Loc["Fin_Sum_Kpi_Expenses"];
        Kpis[1].Hint = Loc["Fin_Sum_Kpi_ExpensesHint"];
        Kpis[2].Label = Loc["Fin_Sum_Kpi_Net"];
        Kpis[2].Hint = Loc["Fin_Sum_Kpi_NetHint"];
        Kpis[3].Label = Loc["Fin_Sum_Kpi_Collected"];

        // A culture switch rebuilds the picker without feeding it a reload
        var suppress = _suppress;
        _suppress = true;
        var preset = SelectedPreset?.Preset;
        PresetOptions.Clear();
        foreach (var p in Periods.Presets)
        {
            PresetOptions.Add(new PresetOption(p, Loc[$"Fin_Sum_Preset_{p}"]));
        }

        _suppress = suppress;
        SyncPreset();
        // A second sync covers a selection that the first pass could not restore after the list
        // was rebuilt.
        if (preset is not null && SelectedPreset is null)
        {
            SyncPreset();
        }

        OnPropertyChanged(nameof(DebtsTruncatedText));
        // Reapplies the last load so formatted money, plurals and errors pick up the new culture
        // without refetching.
        Apply();
    }
}
