/*
 * Lists purchase or sale entries for a date range with four summary tiles, and opens the add, edit
 * and delete flows. Changing FromDate or ToDate resets to page 1 and reloads, except while
 * _suppressReload is set during paired date writes. LoadCoreAsync starts the entry-page and
 * cash-summary requests together, fills the tiles from the summary first, then replaces Rows with
 * the page. Add and Edit put a LedgerFormViewModel into Editor, and its cancel callback clears
 * Editor. Translate refreshes the tile labels and the title texts from the localizer.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Finance;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.ViewModels.Finance;

/// Purchases and sales share one screen; <see cref="Kind"/> decides which endpoint and which words.
public sealed partial class LedgerViewModel : FinancePageViewModel
{
    private readonly IFinanceApi _api;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Set around writes that change both dates together, so the two change handlers give one load
    /// instead of two loads with a half-updated range.
    /// </summary>
    private bool _suppressReload;

    public LedgerViewModel(IFinanceApi api, ISessionContext session, ILocalizer loc, TimeProvider clock,
        LedgerKind kind)
        : base(loc, session, FinanceAction.BooksManage)
    {
        _api = api;
        _clock = clock;
        Kind = kind;
        // Starts on the current local calendar month. The flag keeps these writes from starting a
        // load while Tiles is still unassigned.
        var month = DateRange.MonthOf(DateOnly.FromDateTime(clock.GetLocalNow().DateTime));
        _suppressReload = true;
        FromDate = month.From.ToDateTime(TimeOnly.MinValue);
        ToDate = month.To.ToDateTime(TimeOnly.MinValue);
        _suppressReload = false;

        // Tile order is fixed, because ApplyTotals and Translate address the tiles by index: 0 is
        // this kind's total, 1 its count, 2 the other kind's total, 3 net. The third tile takes
        // the icon and accent the other screen gives its first tile, so sales always appear as
        // Cart24 and teal, and purchases as Receipt24 and grape.
        Tiles = new[]
        {
            new FinanceTileViewModel("total", kind == LedgerKind.Sales ? "Cart24" : "Receipt24",
                kind == LedgerKind.Sales ? "Accent.Teal" : "Accent.Grape"),
            new FinanceTileViewModel("count", "NumberSymbol24", "Accent.Indigo"),
            new FinanceTileViewModel("other", kind == LedgerKind.Sales ? "Receipt24" : "Cart24",
                kind == LedgerKind.Sales ? "Accent.Grape" : "Accent.Teal"),
            new FinanceTileViewModel("net", "ArrowTrendingLines24", "Accent.Green"),
        };
        Translate();
    }

    public LedgerKind Kind { get; }
    private string KindKey => Kind == LedgerKind.Sales ? "Sales" : "Purchases";

    public string Title => Loc[Kind == LedgerKind.Sales ? "Nav_sales" : "Nav_purchases"];
    public string Subtitle => Loc[$"Fin_{KindKey}_Subtitle"];
    public string AddText => Loc[$"Fin_{KindKey}_Add"];

    public ObservableCollection<LedgerRowViewModel> Rows { get; } = new();
    public IReadOnlyList<FinanceTileViewModel> Tiles { get; }

    [ObservableProperty] public partial DateTime FromDate { get; set; }
    [ObservableProperty] public partial DateTime ToDate { get; set; }
    [ObservableProperty] public partial string DetailsFilter { get; set; } = "";
    [ObservableProperty] public partial bool IsFilterOpen { get; set; }

    public bool HasActiveFilters => !string.IsNullOrWhiteSpace(DetailsFilter);

    public DateRange Range => new DateRange(
        DateOnly.FromDateTime(FromDate), DateOnly.FromDateTime(ToDate)).Normalized();

    partial void OnFromDateChanged(DateTime value) => ReloadForPeriod();
    partial void OnToDateChanged(DateTime value) => ReloadForPeriod();

    private void ReloadForPeriod()
    {
        if (_suppressReload)
        {
            return;
        }
        Page = 1;
        _ = LoadAsync();
    }

    [RelayCommand]
    private void ThisMonth()
    {
        // Uses the same paired write as the constructor, then makes one explicit reload, because
        // the flag made both change handlers return early.
        var month = DateRange.MonthOf(DateOnly.FromDateTime(_clock.GetLocalNow().DateTime));
        _suppressReload = true;
        FromDate = month.From.ToDateTime(TimeOnly.MinValue);
        ToDate = month.To.ToDateTime(TimeOnly.MinValue);
        _suppressReload = false;
        ReloadForPeriod();
    }

    [RelayCommand] private void ToggleFilter() => IsFilterOpen = !IsFilterOpen;
    /// <summary>
    /// HasActiveFilters is raised only here, not when DetailsFilter changes, so it reflects the
    /// last applied filter text rather than what is being typed.
    /// </summary>
    [RelayCommand] private Task ApplyFiltersAsync()
    {
        Page = 1;
        OnPropertyChanged(nameof(HasActiveFilters));
        return LoadAsync();
    }
    [RelayCommand] private Task ClearFiltersAsync() { DetailsFilter = ""; return ApplyFiltersAsync(); }

    protected override async Task LoadCoreAsync(bool refresh, CancellationToken ct)
    {
        // Range is read once, so both requests use the same dates even if a picker changes during
        // the load.
        var range = Range;
        foreach (var tile in Tiles)
        {
            tile.IsLoading = true;
        }

        // Both requests run concurrently. The list is awaited only after the tiles are settled, so
        // a failed summary shows dashes but rows still load.
        var listTask = _api.GetLedgerAsync(Kind,
            new LedgerQuery(range, Page, Take, Sort, DetailsFilter), ct);
        var summaryTask = _api.GetCashSummaryAsync(range, withDebts: false, ct);
        try
        {
            // Each ct check keeps a cancelled load from writing its results into the tiles or the
            // rows.
            var totals = LedgerTotals.From((await summaryTask).Summary, Kind);
            if (!ct.IsCancellationRequested)
            {
                ApplyTotals(totals);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Any failure other than cancellation shows the Dash text in every tile and clears the
            // negative flag. Exceptions thrown once ct is cancelled propagate instead.
            foreach (var tile in Tiles)
            {
                tile.Value = Loc["Dash"];
                tile.IsNegative = false;
            }
        }
        finally
        {
            // Loading flags clear after both success and failure, but stay set when the load was
            // cancelled.
            if (!ct.IsCancellationRequested)
            {
                foreach (var tile in Tiles)
                {
                    tile.IsLoading = false;
                }
            }
        }

        // A failure of the list request surfaces here, after the tiles have already been updated.
        var page = await listTask;
        if (ct.IsCancellationRequested)
        {
            return;
        }
        Rows.Clear();
        foreach (var entry in page.Data)
        {
            Rows.Add(new LedgerRowViewModel(entry, Loc));
        }
        ApplyPaging(page);
    }

    private void ApplyTotals(LedgerTotals t)
    {
        Tiles[0].Value = Formatters.Money(t.Total, Loc);
        Tiles[1].Value = Formatters.Number(t.Count);
        Tiles[2].Value = Formatters.Money(t.OtherTotal, Loc);
        // Net is formatted from its absolute value with the minus added by hand. For example, a
        // Net of -250 gives "-" followed by the money text for 250, and IsNegative flags the tile.
        Tiles[3].Value = (t.Net < 0 ? "-" : "") + Formatters.Money(Math.Abs(t.Net), Loc);
        Tiles[3].IsNegative = t.Net < 0;
    }

    [RelayCommand]
    private void Add()
    {
        Confirm = null;
        Notice = null;
        // Confirm and Notice are cleared so that only the editor is showing. AfterWriteAsync
        // receives the save callback.
        Editor = new LedgerFormViewModel(_api, Loc, Kind, null, AfterWriteAsync, () => Editor = null);
    }

    [RelayCommand]
    private void Edit(LedgerRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }
        Confirm = null;
        Notice = null;
        Editor = new LedgerFormViewModel(_api, Loc, Kind, row.Entry, AfterWriteAsync, () => Editor = null);
    }

    [RelayCommand]
    private void Delete(LedgerRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }
        var entity = Loc.Format($"Fin_{KindKey}_Entity", row.Details);
        AskDelete(Loc.Format("Fin_ConfirmDeletionMessage", entity), null, async () =>
        {
            await _api.DeleteLedgerAsync(Kind, row.Id);
            // If the deleted entry was the only row on a page after the first, Page steps back
            // one. For example, deleting the last entry on page 3 moves to page 2, so Page does
            // not point at a page the deletion emptied.
            if (Rows.Count == 1 && Page > 1)
            {
                Page--;
            }
        });
    }

    protected override void Translate()
    {
        // Names the opposite kind, which the third tile's label uses.
        var other = Kind == LedgerKind.Sales ? "Purchases" : "Sales";
        Tiles[0].Label = Loc[$"Fin_Totals_{KindKey}Total"];
        Tiles[1].Label = Loc[$"Fin_Totals_{KindKey}Count"];
        Tiles[2].Label = Loc[$"Fin_Totals_{other}Total"];
        Tiles[3].Label = Loc["Fin_Totals_Net"];
        Tiles[3].Hint = Loc["Fin_Totals_NetHint"];
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(AddText));
    }
}
