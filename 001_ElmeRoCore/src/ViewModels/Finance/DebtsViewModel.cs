/*
 * Drives the debts list screen. It builds a DebtsQuery from the current page, sort and three
 * filters (details text, selected player, only-open), fetches one page from the finance API and
 * rebuilds Rows from it, reading permission flags once per load. Toggling OnlyOpen or changing the
 * player picker reapplies the filters at once. The shared _bulk flag lets ClearFilters reset all
 * three and reload only once. Add, Edit and Pay put a form into Editor that calls AfterWriteAsync
 * after a write and sets Editor back to null on close, while Delete goes through the base
 * AskDelete confirmation.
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

public sealed partial class DebtsViewModel : FinancePageViewModel
{
    private readonly IFinanceApi _api;
    private readonly TimeSpan? _debounce;
    /// <summary>
    /// While true, the OnlyOpen and picker change handlers skip their reload; it is set only around
    /// ClearFiltersAsync's batch of resets.
    /// </summary>
    private bool _bulk;

    [ObservableProperty] private bool _onlyOpen;

    public ObservableCollection<DebtRowViewModel> Rows { get; } = [];

    [ObservableProperty] private string _detailsFilter = "";

    public DebtsViewModel(IFinanceApi api, ISessionContext session, ILocalizer loc, TimeSpan? debounce = null)
        : base(loc, session, FinanceAction.DebtsList)
    {
        _api = api;
        _debounce = debounce;
        FilterPlayer = new PlayerPickerViewModel(api, debounce);
        // The reload task is discarded, and while _bulk is set a picker change is only one of
        // several resets, so the reload is left to the caller.
        FilterPlayer.SelectionChanged += (_, _) => { if (!_bulk) _ = ApplyFiltersAsync(); };
    }

    public bool CanAdd => Can(FinanceAction.DebtsCreate);
    public bool ShowActions =>
        Can(FinanceAction.HandPaysCreate) || Can(FinanceAction.DebtsUpdate) || Can(FinanceAction.DebtsDelete);

    public PlayerPickerViewModel FilterPlayer { get; }

    partial void OnOnlyOpenChanged(bool value)
    {
        if (!_bulk) _ = ApplyFiltersAsync();
    }

    // ─── Debts-only filter panel ──────────────────────────────────────
    [ObservableProperty] private bool _isFilterOpen;

    /// <summary>How many of the drawer's filters (details, player, only open) are set.</summary>
    public int ActiveFilterCount =>
        (string.IsNullOrWhiteSpace(DetailsFilter) ? 0 : 1) + (FilterPlayer.SelectedId is null ? 0 : 1) + (OnlyOpen ? 1 : 0);

    public bool HasActiveFilters => ActiveFilterCount > 0;

    [RelayCommand]
    private void ToggleFilter() => IsFilterOpen = !IsFilterOpen;

    [RelayCommand]
    private Task ApplyFiltersAsync()
    {
        // A new filter can shrink the result set, so paging returns to page 1 before loading.
        Page = 1;
        // ActiveFilterCount is computed rather than stored, so the view is told by hand. For
        // example, details "rent", a chosen player and OnlyOpen off give 1 + 1 + 0 = 2, so
        // HasActiveFilters is true.
        OnPropertyChanged(nameof(ActiveFilterCount));
        OnPropertyChanged(nameof(HasActiveFilters));
        return LoadAsync();
    }

    [RelayCommand]
    private Task ClearFiltersAsync()
    {
        // Each reset below would otherwise start its own load through the change handlers; the
        // flag is cleared before the single ApplyFiltersAsync call.
        _bulk = true;
        DetailsFilter = "";
        FilterPlayer.Clear();
        OnlyOpen = false;
        _bulk = false;
        return ApplyFiltersAsync();
    }

    protected override async Task LoadCoreAsync(bool refresh, CancellationToken ct)
    {
        var p = await _api.GetDebtsAsync(
            new DebtsQuery(Page, Take, Sort, DetailsFilter, FilterPlayer.SelectedId, OnlyOpen), ct);
        // A cancelled load returns here so its results don't overwrite Rows.
        if (ct.IsCancellationRequested) return;
        // Permissions are read once per load and handed to every row, so row buttons reflect the
        // session as it was when the page loaded.
        var canPay = Can(FinanceAction.HandPaysCreate);
        var canEdit = Can(FinanceAction.DebtsUpdate);
        var canDel = Can(FinanceAction.DebtsDelete);
        Rows.Clear();
        foreach (var d in p.Data) Rows.Add(new DebtRowViewModel(d, Loc, canPay, canEdit, canDel));
        ApplyPaging(p);
    }

    [RelayCommand]
    private void Add()
    {
        if (!CanAdd) return;
        Confirm = null;
        Notice = null;
        var f = new DebtFormViewModel(_api, Loc, null, AfterWriteAsync, () => Editor = null, _debounce);
        Editor = f;
        // A new form starts its player search immediately so the picker has entries; the returned
        // task is not awaited.
        f.Player.SearchAsync(immediate: true);
    }

    [RelayCommand]
    private void Edit(DebtRowViewModel row)
    {
        if (row is null || !row.CanEdit) return;
        Confirm = null;
        Notice = null;
        Editor = new DebtFormViewModel(_api, Loc, row.Debt, AfterWriteAsync, () => Editor = null, _debounce);
    }

    [RelayCommand]
    private void Pay(DebtRowViewModel row)
    {
        if (row is null || !row.CanPay) return;
        Confirm = null;
        Notice = null;
        Editor = new HandPayFormViewModel(_api, Loc, row.Debt,
            AfterWriteAsync,
            () => Editor = null, _debounce);
    }

    [RelayCommand]
    private void Delete(DebtRowViewModel row)
    {
        if (row is null || !row.CanDelete) return;
        // Debts carry no stored name — the details text stands in for it.
        var subject = Loc["Fin_Debts_Debt"] + " \"" + row.Details + "\"";
        // No hint text is passed here, and the API delete runs only through the callback handed to
        // AskDelete.
        AskDelete(Loc.Format("Fin_ConfirmDeletionMessage", subject), null,
            () => _api.DeleteDebtAsync(row.Id));
    }
}
