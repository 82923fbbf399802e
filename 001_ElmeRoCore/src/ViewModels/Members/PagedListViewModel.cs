using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.ViewModels.Members;

/// <summary>
/// Base for every server-driven data table in the app.
///
/// Each list ViewModel only supplies the fetch call and how to map a row. Paging, sorting,
/// debounced search, filters and loading/error/empty state live here, so every list behaves
/// the same.
/// </summary>
public abstract partial class PagedListViewModel<TRow> : ViewModelBase where TRow : class
{
    private CancellationTokenSource? _loadCts;
    private Exception? _error;

    // ---- Search debouncing --------------------------------------------------

    private CancellationTokenSource? _debounceCts;

    /// <summary>Hook for subclasses: called whenever the active filters or the search are reset or changed.</summary>
    protected virtual void OnFiltersChanged()
    {
    }

    // ---- Filters ------------------------------------------------------------

    /// <summary>Number of active filters.</summary>
    public int ActiveFilterCount => _filters.Count;

    public bool HasActiveFilters => _filters.Count > 0;

    /// <summary>The active filters, keyed by field.</summary>
    public IReadOnlyDictionary<string, string> Filters => _filters;

    /// <summary>
    /// Set or clear one active filter. Filters are keyed so each field holds exactly one value:
    /// setting a field that is already filtered replaces its value instead of stacking both.
    /// </summary>
    public void SetFilter(string field, string? value)
    {
        // Filter values go through phone-number normalisation before storing, so equal inputs in
        // different notations compare as the same filter.
        string? v = string.IsNullOrWhiteSpace(value) ? null : PhoneNumber.Normalize(value);
        // A null value means remove: if the field wasn't filtered there is nothing to undo. A
        // non-null value equal to the stored one is likewise a no-op, so no refetch fires.
        if (v is null ? !_filters.Remove(field) : _filters.TryGetValue(field, out string? cur) && cur == v)
        {
            return; // nothing changed – don't refetch
        }

        if (v is not null)
        {
            _filters[field] = v;
        }

        OnPropertyChanged(nameof(ActiveFilterCount));
        OnPropertyChanged(nameof(HasActiveFilters));
        OnFiltersChanged();
        _ = Reload(resetPage: true);
    }

    /// <summary>Current filter value for a field; null when that field isn't filtered.</summary>
    public string? GetFilter(string field)
        => _filters.TryGetValue(field, out string? v) ? v : null;

    [RelayCommand]
    private void ClearFilters()
    {
        // Nothing active means nothing to clear, so no reload is requested.
        if (_filters.Count == 0 && Search.Length == 0)
        {
            return;
        }

        _filters.Clear();
        // Without the suppress flag, assigning Search would start its own debounced reload on top
        // of the one below.
        _suppress = true;
        Search = "";
        _suppress = false;
        OnPropertyChanged(nameof(ActiveFilterCount));
        OnPropertyChanged(nameof(HasActiveFilters));
        OnFiltersChanged();
        _ = Reload(resetPage: true);
    }

    private async Task DebouncedAsync(CancellationToken ct)
    {
        try
        {
            // If the delay is cancelled the pending reload is dropped, and only the newest
            // keystroke's timer reaches Reload.
            await Task.Delay(DebounceMs, ct); // cancelled by any later keystroke or by Dispose
        }
        catch (OperationCanceledException)
        {
            return;
        }

        await Reload(resetPage: true);
    }

    /// <summary>
    /// Normalised search box value: trimmed, with Arabic-Indic and Persian digits turned into
    /// ASCII digits so a pasted number matches.
    /// </summary>
    protected string SearchTerm => PagedListViewModel<TRow>.NormalizeSearch(Search);

    private static string NormalizeSearch(string s)
    {
        char[] c = s.Trim().ToCharArray();
        for (int i = 0; i < c.Length; i++)
        {
            char ch = c[i];
            // Arabic-Indic digits are contiguous from U+0660, so the offset from the zero digit
            // gives the ASCII digit; for example U+0663 maps to '3'.
            if (ch is >= '٠' and <= '٩')
            {
                c[i] = (char)('0' + (ch - '٠'));
            }
            else if (ch is >= '۰' and <= '۹')
            {
                c[i] = (char)('0' + (ch - '۰'));
            }
        }
        return new string(c);
    }

    // ---- Surface ------------------------------------------------------------

    /// <summary>Rows for the current page; regenerated on language change.</summary>
    public ObservableCollection<TRow> Rows { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PaginationText), nameof(CanGoNext), nameof(IsEmpty))]
    private int _total;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanGoBack), nameof(CanGoNext), nameof(PaginationText))]
    private int _page = 1;

    [ObservableProperty]
    private int _pageSize = TablePaging.Sizes[1];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanGoNext))]
    private int _lastPage = 1;

    [ObservableProperty]
    private string _sort;

    [ObservableProperty]
    private string _search = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isLoading;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError), nameof(IsEmpty))]
    private string? _errorMessage;

    /// <summary>
    /// The load started by the last reload (search, page, page-size, sort or filter change).
    /// Call sites fire and forget; callers that need to wait for the data can await this.
    /// </summary>
    public Task LastLoad { get; private set; } = Task.CompletedTask;

    protected PagedListViewModel(ILocalizer loc, string defaultSort)
        : base(loc)
    {
        _sort = defaultSort;
        DefaultSort = defaultSort;
    }

    /// <summary>The sort the list starts with.</summary>
    public string DefaultSort { get; }

    /// <summary>
    /// May the list be sorted by this field via a column header? Subclass-decided; default: every field.
    /// </summary>
    public virtual bool IsSortableField(string field) => true;

    /// <summary>
    /// Header click: new column → ascending; same column → flip direction. Always back to page 1.
    /// </summary>
    [RelayCommand]
    private void SortBy(string? field)
    {
        if (string.IsNullOrEmpty(field) || !IsSortableField(field))
        {
            return;
        }

        // The leading minus marks descending order; a second click on an already descending field
        // compares unequal and switches back to ascending.
        Sort = Sort == field ? "-" + field : field;
        _ = Reload(resetPage: true);
    }

    public bool CanGoBack => Page > 1;

    public bool CanGoNext => Page < LastPage;

    public bool HasError => ErrorMessage is not null;

    /// <summary>
    /// Total and Rows are both checked so that a stale non-zero Total, or rows still shown, keep
    /// the empty state hidden.
    /// </summary>
    public bool IsEmpty => !IsLoading && !HasError && Total == 0 && Rows.Count == 0;

    // The range of the current page is taken from the fetched page and exposed as a composed
    // sentence, so each language can order the numbers its own way.
    public string PaginationText => Loc.Format("Table_Pagination", _from, _to, Formatters.Number(Total));

    // ---- Filters & search ---------------------------------------------------

    /// <summary>
    /// Debounce window for the search box, ms; 0 disables debouncing (every keystroke reloads).
    /// </summary>
    public int DebounceMs { get; set; } = 400;

    /// <summary>
    /// Reload after the search box has been idle for <see cref="DebounceMs"/>; a newer keystroke
    /// cancels any pending reload.
    /// </summary>
    partial void OnSearchChanged(string value)
    {
        if (_suppress)
        {
            return;
        }

        // The pending timer is cancelled even when debouncing is off, so an older delayed reload
        // cannot fire after this immediate one.
        _debounceCts?.Cancel();
        if (DebounceMs <= 0)
        {
            _ = Reload(resetPage: true);
            return;
        }

        // The token is captured locally; a later keystroke replaces _debounceCts but this task
        // keeps watching its own token.
        CancellationTokenSource cts = _debounceCts = new();
        _ = DebouncedAsync(cts.Token);
    }

    partial void OnPageSizeChanged(int value)
    {
        // Page-size changes made while suppressed cause no reload of their own.
        if (!_suppress)
        {
            _ = Reload(resetPage: true);
        }
    }

    // ---- Paging -------------------------------------------------------------

    [RelayCommand]
    private void NextPage()
    {
        if (!CanGoNext)
        {
            return;
        }

        Page++;
        _ = Reload();
    }

    [RelayCommand]
    private void PreviousPage()
    {
        if (!CanGoBack)
        {
            return;
        }

        Page--;
        _ = Reload();
    }

    [RelayCommand]
    public Task RefreshAsync() => Reload();

    /// <summary>
    /// Reload from page 1 (search/sort/page-size/filter changes) or re-request the current page.
    /// </summary>
    public Task Reload(bool resetPage = false)
    {
        // Page is reset under suppression so the change notification for Page does not trigger a
        // second reload.
        if (resetPage && Page != 1)
        {
            _suppress = true;
            Page = 1;
            _suppress = false;
        }

        // LastLoad always holds the newest load, so awaiting it waits for the data actually shown.
        return LastLoad = LoadAsync();
    }

    /// <summary>Base query shared by every list: paging + sort + filters.</summary>
    protected ListQuery BaseQuery() => new()
    {
        Page = Page,
        PerPage = PageSize,
        Sort = Sort,
        Filters = new Dictionary<string, string>(_filters, StringComparer.Ordinal),
    };

    /// <summary>The concrete list: map the ListQuery onto the resource's call signature.</summary>
    protected abstract Task<PageResult<Member>> FetchAsync(ListQuery query, CancellationToken ct);

    /// <summary>How to render one row.</summary>
    protected abstract TRow Map(Member member, int index);

    private async Task LoadAsync()
    {
        // Any earlier load is cancelled first; its results are discarded once they arrive.
        _loadCts?.Cancel();
        CancellationTokenSource cts = _loadCts = new CancellationTokenSource();
        IsLoading = true;
        ErrorMessage = null;
        _error = null;

        try
        {
            ListQuery q = BaseQuery();
            PageResult<Member> result = await FetchAsync(q, cts.Token);
            // A fetch that ignores the token can still finish after being superseded; the check
            // stops it overwriting newer state.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            _raw = result.Items;
            _from = result.From;
            _to = result.To;
            // Clamped to at least 1 so CanGoNext stays false and Page stays valid when the server
            // reports no pages.
            LastPage = Math.Max(result.LastPage, 1);
            Total = result.Total;
            Rebuild();
        }
        catch (OperationCanceledException)
        {
            // superseded; newer load owns the state
        }
        catch (Exception ex)
        {
            // Errors thrown by a superseded load are not shown, because the newer load owns
            // ErrorMessage.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            // The exception is kept so the message can be described again after a language change.
            _error = ex;
            ErrorMessage = ApiErrors.Describe(ex, Loc);
        }
        finally
        {
            // Only the current load clears IsLoading; a superseded load finishing late must not
            // hide the newer load's spinner.
            if (ReferenceEquals(_loadCts, cts))
            {
                IsLoading = false;
            }

            // IsEmpty and PaginationText are re-raised on every path because _from, _to and the
            // error state change without property notifications.
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(PaginationText));
        }
    }

    private IReadOnlyList<Member> _raw = [];
    private int _from;
    private int _to;

    // Programmatic state changes (clearing the search, resetting the page) must not trigger a
    // reload of their own.
    private bool _suppress;
    private readonly Dictionary<string, string> _filters = new(StringComparer.Ordinal);

    /// <summary>
    /// Rows are rebuilt from the retained raw members, so a language change needs no refetch; the
    /// index passed to Map is the position within the page.
    /// </summary>
    private void Rebuild()
    {
        Rows.Clear();
        for (int i = 0; i < _raw.Count; i++)
        {
            Rows.Add(Map(_raw[i], i));
        }

        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(PaginationText));
    }

    /// <summary>Re-render rows and any retained load error in the new language (raw rows kept).</summary>
    protected override void OnLanguageChanged()
    {
        Rebuild();
        if (_error is not null)
        {
            ErrorMessage = ApiErrors.Describe(_error, Loc);
        }
    }

    public override void Dispose()
    {
        // Both pending operations are cancelled so no reload or state update runs after disposal.
        _loadCts?.Cancel();
        _debounceCts?.Cancel();
        base.Dispose();
    }
}
