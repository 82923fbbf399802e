using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Overview;
using ElmeRo.Core.Platform;
using ElmeRo.Core.Statistics;

namespace ElmeRo.Core.ViewModels.Statistics;

/// <summary>
/// The expiring panel's logic: changing the days resets to page 1 (guarded with <c>Page != 1</c>,
/// or the change would fetch page 1 twice); a deleted last row on a page &gt; 1 drops to the
/// last remaining page; switching pages must not wipe the notice. Errors are kept as the original exception and
/// formatted with the current language.
/// </summary>
public sealed partial class ExpiringPanelViewModel : ViewModelBase
{
    /// <summary>The ``正式账号 天内 到期`` options.</summary>
    public static readonly IReadOnlyList<int> DayOptions = [3, 7, 14, 30];
 
    private readonly IStatisticsService _stats;
    private readonly IUserPrompts _prompts;
    private int _version;
    private Exception? _error;
 
    [ObservableProperty] private IReadOnlyList<Choice<int>> _dayChoices = Array.Empty<Choice<int>>();
    [ObservableProperty] private int _days;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PageText), nameof(HasPaging))]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand), nameof(NextPageCommand))]
    private int _page = 1;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PageCount), nameof(PageText), nameof(HasPaging))]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand), nameof(NextPageCommand))]
    private int _total;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))] private string? _notice;
    [ObservableProperty] private bool _noticeIsError;

    /// <summary>The current page's rows.</summary>
    public ObservableCollection<ExpiringItemViewModel> Rows { get; } = new();

    /// <summary>The overlay state.</summary>
    public PanelState State { get; } = new();

    public ExpiringPanelViewModel(IStatisticsService stats, ILocalizer loc, IUserPrompts prompts, int perPage = 10, int initialDays = 7) : base(loc)
    {
        _stats = stats;
        _prompts = prompts;
        PerPage = perPage;
        _days = DayOptions.Contains(initialDays) ? initialDays : 7;
        BuildChoices();
    }

    /// <summary>每页.</summary>
    public int PerPage { get; }

    public bool HasNotice => !string.IsNullOrEmpty(Notice);
    /// <summary>
    /// At least 1 even when Total is 0, so page text never shows "of 0". Example: 23 rows at 10 per
    /// page gives 3.
    /// </summary>
    public int PageCount => Math.Max(1, (int)Math.Ceiling(Total / (double)PerPage));
    public bool HasPaging => Total > PerPage;
    public string PageText => Loc.Format("Stats_Page", Formatters.Number(Page), Formatters.Number(PageCount));

    /// <summary>A row was renewed successfully.</summary>
    public event EventHandler? Renewed;

    partial void OnDaysChanged(int value)
    {
        // Resetting Page already starts a load through OnPageChanged, so only the page-1 case
        // loads here; loading in both paths would fetch page 1 twice.
        if (Page != 1)
        {
            Page = 1;
            return;
        }

        _ = LoadAsync();
    }

    partial void OnPageChanged(int value) => _ = LoadAsync();

    /// <summary>Load (or refresh) the current page.</summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        // Each load takes a new version number; a reply whose number is no longer current is
        // dropped, so a slow earlier request never overwrites rows from a later page or day
        // choice.
        int version = ++_version;
        State.Begin();
        try
        {
            ExpiringPage page = await _stats.GetExpiringAsync(Days, Page, PerPage);
            if (version != _version) return;
            // An empty page with a nonzero total means rows were removed past this page. Setting
            // Page triggers a fresh load, so this run stops without touching Rows. Example: total
            // 20, 10 per page gives page 2.
            if (page.Rows.Count == 0 && page.Total > 0 && Page > 1)
            {
                // the page vanished (a row was deleted) — back to the last one
                Page = Math.Max(1, (int)Math.Ceiling(page.Total / (double)PerPage));
                return;
            }

            // Only a successful load clears the kept exception; the notice is separate and
            // survives page changes.
            _error = null;
            Rows.Clear();
            foreach (ExpiringRow row in page.Rows) Rows.Add(new ExpiringItemViewModel(row, Loc));
            Total = page.Total;
            State.Succeed(Rows.Count == 0);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A stale failure is ignored just like a stale success, so it cannot replace a newer
            // result with an error.
            if (version != _version) return;
            _error = ex;
            State.Fail(Loc["Stats_LoadError"]);
        }
    }

    private bool CanPrevious() => Page > 1;
    private bool CanNext() => Page < PageCount;

    [RelayCommand(CanExecute = nameof(CanPrevious))]
    private void PreviousPage() => Page--;

    [RelayCommand(CanExecute = nameof(CanNext))]
    private void NextPage() => Page++;

    /// <summary>Renew a row (confirm first, then notify the host and refresh).</summary>
    [RelayCommand]
    public async Task RenewAsync(ExpiringItemViewModel? item)
    {
        // Rows that cannot renew or are already renewing are skipped, which stops a double click
        // from renewing twice.
        if (item is null || !item.CanRenew || item.IsRenewing) return;
        if (!await _prompts.ConfirmAsync(Loc["Stats_Renew"], Loc.Format("Stats_RenewConfirm", item.Row.Player.Name ?? ""), Loc["Stats_Renew"], Loc["Stats_Cancel"]))
        {
            return;
        }

        item.IsRenewing = true;
        try
        {
            await _stats.RenewAsync(item.Row);
            NoticeIsError = false;
            Notice = Loc["Stats_Renewed"];
            // The host is told before the refresh, so a failing reload still counts as a renewal;
            // a reload failure shows in the overlay, not the notice.
            Renewed?.Invoke(this, EventArgs.Empty);
            await LoadAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            NoticeIsError = true;
            // The server's first message is shown when it has one; otherwise a generic description
            // in the current language.
            Notice = ex is ApiException apiEx && !string.IsNullOrEmpty(apiEx.FirstMessage) ? apiEx.FirstMessage : ApiErrors.Describe(ex, Loc);
        }
        finally
        {
            item.IsRenewing = false;
        }
    }

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    private void BuildChoices()
    {
        DayChoices = DayOptions.Select(d => new Choice<int>(d, Loc.Format("Stats_WithinDays", Formatters.Number(d)))).ToList();
    }

    protected override void OnLanguageChanged()
    {
        BuildChoices();
        // DayChoices is a new list, so Days is raised again to reselect the same number among the
        // new labels.
        OnPropertyChanged(nameof(Days));     // reselect the same number under the new label
        OnPropertyChanged(nameof(PageText));
        // rebuild the rows so "N 天后"/"今天到期" re-format
        var rows = Rows.Select(r => r.Row).ToList();
        Rows.Clear();
        foreach (ExpiringRow row in rows) Rows.Add(new ExpiringItemViewModel(row, Loc));
        // The error is stored as the exception rather than text so its message can be shown again
        // in the new language.
        if (_error is not null) State.Fail(Loc["Stats_LoadError"]);
    }
}
