/*
 * Shows the hand-pay list. HandPayRowViewModel turns each HandPayRow into display text, and
 * HandPaysViewModel queries the finance API with page, sort and a single player filter, rebuilding
 * Rows on each load. The API result carries a page plus a Truncated flag, which drives a localized
 * notice built from FinanceApi.SourceTake. Picking a player resets to page 1 and reloads. Add
 * opens a HandPayFormViewModel in Editor, and Delete asks for confirmation with an extra hint.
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

public sealed class HandPayRowViewModel
{
    /// <summary>
    /// Money texts are formatted once here, so they keep their formatting until the rows are
    /// rebuilt by the next load.
    /// </summary>
    public HandPayRowViewModel(HandPayRow row, ILocalizer loc, bool canDelete)
    {
        Row = row;
        AmountText = Formatters.Money(row.Pay.Price, loc);
        BeforeText = Formatters.Money(row.Pay.OldPrice, loc);
        AfterText = Formatters.Money(row.Pay.CurrentPrice, loc);
        CanDelete = canDelete;
    }

    public HandPayRow Row { get; }
    public int Id => Row.Pay.Id;
    /// <summary>
    /// Falls back to "#" plus the stored player id when no player record came with the row
    /// (PlayerId 42 gives "#42"), and to an empty string when there is no id either.
    /// </summary>
    public string PlayerName => Row.Player?.Name ?? (Row.Pay.PlayerId is { } id ? "#" + id : "");
    public string? PlayerPhone => Row.Player?.Phone;
    /// <summary>
    /// Blank debt details show as "#" plus the debt id.
    /// </summary>
    public string DebtText => string.IsNullOrWhiteSpace(Row.DebtDetails) ? "#" + Row.DebtId : Row.DebtDetails!;
    public string AmountText { get; }
    public string BeforeText { get; }
    public string AfterText { get; }
    public string Notes => string.IsNullOrWhiteSpace(Row.Pay.Details) ? "—" : Row.Pay.Details!;
    public string Date => DebtMath.DateOnly(Row.Pay.CreatedAt);
    public bool CanDelete { get; }
}

public sealed partial class HandPaysViewModel : FinancePageViewModel
{
    private readonly IFinanceApi _api;
    private readonly TimeSpan? _debounce;

    public ObservableCollection<HandPayRowViewModel> Rows { get; } = [];

    public HandPaysViewModel(IFinanceApi api, ISessionContext session, ILocalizer loc, TimeSpan? debounce = null)
        : base(loc, session, FinanceAction.HandPaysList)
    {
        _api = api;
        _debounce = debounce;
        FilterPlayer = new PlayerPickerViewModel(api, debounce);
        // There is no batching flag as on the debts screen, since the player is the only filter;
        // each selection change resets to page 1, refreshes HasActiveFilters and reloads.
        FilterPlayer.SelectionChanged += (_, _) => { Page = 1; OnPropertyChanged(nameof(HasActiveFilters)); _ = LoadAsync(); };
    }

    public bool CanAdd => Can(FinanceAction.HandPaysCreate);
    public bool ShowActions => Can(FinanceAction.HandPaysDelete);
    public PlayerPickerViewModel FilterPlayer { get; }

    /// <summary>The player is the only filter here.</summary>
    public bool HasActiveFilters => FilterPlayer.SelectedId is not null;

    // ─── Pay-only filter panel ────────────────────────────────────────
    [ObservableProperty] private bool _isFilterOpen;
    /// <summary>
    /// Truncated comes from the API result, and the attribute raises a change for TruncatedText
    /// alongside it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TruncatedText))] private bool _isTruncated;
    public string TruncatedText => Loc.Format("Fin_Pays_Truncated", FinanceApi.SourceTake);

    [RelayCommand] private void ToggleFilter() => IsFilterOpen = !IsFilterOpen;
    /// <summary>
    /// This only clears the picker; the reload comes from the SelectionChanged handler attached in
    /// the constructor.
    /// </summary>
    [RelayCommand] private void ClearFilters() => FilterPlayer.Clear();

    // Paging moves reload without forcing a refresh.
    protected override Task ReloadForPagingAsync() => RunLoadAsync(refresh: false);

    protected override async Task LoadCoreAsync(bool refresh, CancellationToken ct)
    {
        // refresh is passed through to the API; paging moves pass false through
        // ReloadForPagingAsync.
        var r = await _api.GetHandPaysAsync(
            new HandPaysQuery(Page, Take, Sort, FilterPlayer.SelectedId), refresh, ct);
        // A cancelled load stops before touching Rows or the truncation flag.
        if (ct.IsCancellationRequested) return;
        var canDel = Can(FinanceAction.HandPaysDelete);
        Rows.Clear();
        foreach (var x in r.Page.Data) Rows.Add(new HandPayRowViewModel(x, Loc, canDel));
        IsTruncated = r.Truncated;
        ApplyPaging(r.Page);
    }

    [RelayCommand]
    private void Add()
    {
        if (!CanAdd) return;
        Confirm = null;
        Notice = null;
        var f = new HandPayFormViewModel(_api, Loc, null,
            AfterWriteAsync,
            () => Editor = null, _debounce);
        Editor = f;
        f.Player.SearchAsync(immediate: true);
    }

    [RelayCommand]
    private void Delete(HandPayRowViewModel row)
    {
        if (row is null || !row.CanDelete) return;
        var subject = Loc["Fin_Pays_Payment"] + " " + row.AmountText;
        AskDelete(Loc.Format("Fin_ConfirmDeletionMessage", subject), Loc["Fin_Pays_DeleteHint"],
            () => _api.DeleteHandPayAsync(row.Id));
    }

    /// <summary>
    /// TruncatedText is localized on each read and not stored, so a language switch needs only a
    /// change notification.
    /// </summary>
    protected override void Translate() => OnPropertyChanged(nameof(TruncatedText));
}
