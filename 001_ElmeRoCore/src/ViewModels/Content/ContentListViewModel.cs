using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>
/// Shared list state for an admin content resource: paging, search, sorting and a
/// transient confirmation.
///
/// Concurrency: any in-flight fetch is cancelled when a new one starts, and a result
/// that arrives after its request was superseded is discarded.
/// </summary>
public abstract partial class ContentListViewModel<TModel, TRow> : ViewModelBase where TRow : class
{
    /// <summary>
    /// Static, so a chosen page size outlives the view model and is shared by every screen with the
    /// same page key; it only lasts for the process.
    /// </summary>
    private static readonly Dictionary<string, int> RememberedPageSize = [];

    private CancellationTokenSource? _loadCts;
    private System.Exception? _loadError;
    private Func<string>? _toastFactory;
    /// <summary>
    /// Stays false until the first LoadAsync, so a page-size change before then only records the
    /// size instead of fetching.
    /// </summary>
    private bool _ready;
    private IReadOnlyList<TModel> _models = [];

    protected ContentListViewModel(ILocalizer loc, string pageKey) : base(loc)
    {
        PageKey = pageKey;
        // Reads the remembered size into the backing field directly, so OnPerPageChanged does not
        // run and no load starts during construction.
        _perPage = RememberedPageSize.TryGetValue(pageKey, out var size) ? size : 25;
    }

    public string PageKey { get; }

    /// <summary>Loaded models for the current page. Each resource renders them into
    /// its own rows.</summary>
    public IReadOnlyList<TModel> Models => _models;

    public ObservableCollection<TRow> Rows { get; } = [];

    public IReadOnlyList<int> PageSizeOptions => PageSizes;

    // -- Paging / search / sort --------------------------------------------------

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _sort = "-created_at";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isLoading;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageText), nameof(IsEmpty))] private int _total;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageText))]
    private int _perPage;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageText))]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand), nameof(NextPageCommand))]
    private int _page = 1;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageText))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private int _lastPage = 1;

    public bool HasError => !string.IsNullOrEmpty(Error);

    // -- Toast -------------------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasToast))]
    private string? _toastText;

    [ObservableProperty] private bool _toastIsError;

    public bool HasToast => !string.IsNullOrEmpty(ToastText);

    public bool IsEmpty => !IsLoading && Rows.Count == 0 && !HasError;

    /// <summary>
    /// Shows the first and last item numbers of the page. With page 3, 25 per page and 60 total,
    /// the range is 51 to 60. The Max with 1 keeps the end from falling below the start while rows
    /// are still empty.
    /// </summary>
    public string PageText => Total == 0
        ? ""
        : Loc.Format("Content_PageText",
            (Page - 1) * PerPage + 1,
            System.Math.Min(Total, (Page - 1) * PerPage + System.Math.Max(Rows.Count, 1)),
            Total);

    // -- Operations (override in a resource) -------------------------------------

    /// <summary>Resource-specific query filters;
    /// <see cref="CurrentQuery"/> always carries page/per_page/sort/search.</summary>
    protected virtual IReadOnlyDictionary<string, string> Filters =>
        new Dictionary<string, string>();

    protected abstract Task<ContentPage<TModel>> FetchAsync(
        ContentQuery query, CancellationToken ct);

    protected abstract TRow Wrap(TModel model);

    public ContentQuery CurrentQuery => new()
    {
        Page = Page,
        PerPage = PerPage,
        Sort = Sort,
        Search = string.IsNullOrWhiteSpace(Search) ? null : Search.Trim(),
        Filters = Filters,
    };

    // -- Commands ----------------------------------------------------------------

    /// <summary>Load (or re-load) the current query's page. Every fetch has its own
    /// token; an older in-flight request is cancelled and its result dropped.</summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        _ready = true;
        // Cancelling only marks the old request; its result is still checked against its own token
        // below before it may touch state.
        _loadCts?.Cancel();          // a newer request always wins
        var cts = _loadCts = new CancellationTokenSource();

        IsLoading = true;
        _loadError = null;
        Error = null;
        try
        {
            var result = await FetchAsync(CurrentQuery, cts.Token);
            // A fetch that ignores the token can still complete after a newer request started, so
            // its result is dropped here.
            if (cts.IsCancellationRequested) return;
            _models = result.Rows;
            // Clamped so the next-page check stays valid when the server reports zero pages for an
            // empty result.
            LastPage = System.Math.Max(1, result.LastPage);
            Total = result.Total;
            Rebuild();
        }
        catch (System.OperationCanceledException)
        {
            // Superseded by a newer request (page size / sort / search / page changed)
            // — discard quietly; the newer request's own finally owns the loading state.
        }
        catch (System.Exception ex)
        {
            // A superseded request that fails must not overwrite the newer request's state with
            // its error.
            if (cts.IsCancellationRequested) return;
            // Kept so the message can be rebuilt in the new language by OnLanguageChanged.
            _loadError = ex;
            _models = [];
            Rows.Clear();
            Total = 0;
            Error = Loc.Format("Content_LoadError", ContentErrors.Describe(ex, Loc));
        }
        finally
        {
            // Only the latest request clears the loading flag; an older one finishing first would
            // otherwise hide the spinner while the newer fetch is still running.
            if (ReferenceEquals(_loadCts, cts)) IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(PageText));
        }
    }

    [RelayCommand]
    private Task ApplySearchAsync()
    {
        // Resets to page 1 because a new search can have fewer pages than the current page number.
        Page = 1;
        return LoadAsync();
    }

    [RelayCommand]
    private Task ClearSearchAsync()
    {
        Search = "";
        return ApplySearchAsync();
    }

    [RelayCommand]
    private Task SortByAsync(string field)
    {
        // Toggles between descending and ascending order on the same field. Choosing a different
        // field always starts with descending order, shown by the "-" prefix.
        Sort = Sort == "-" + field ? field : "-" + field;
        Page = 1;
        return LoadAsync();
    }

    private bool CanPrevious() => Page > 1;

    [RelayCommand(CanExecute = nameof(CanPrevious))]
    private Task PreviousPageAsync()
    {
        Page--;
        return LoadAsync();
    }

    private bool CanNext() => Page < LastPage;

    [RelayCommand(CanExecute = nameof(CanNext))]
    private Task NextPageAsync()
    {
        Page++;
        return LoadAsync();
    }

    [RelayCommand]
    private void DismissToast() => ShowToast(null);

    // -- Helpers -----------------------------------------------------------------

    /// <summary>Every page remembers its own size choice within the session.</summary>
    public static IReadOnlyList<int> PageSizes { get; } = [10, 25, 50, 100];

    partial void OnPerPageChanged(int value)
    {
        // Recorded even before the first load, so the choice made before loading is kept.
        RememberedPageSize[PageKey] = value;
        if (_ready)
        {
            Page = 1;
            // Runs without being awaited because a property change handler cannot await. Errors
            // are caught inside LoadAsync.
            _ = LoadAsync();
        }
    }

    /// <summary>A transient confirmation, held as a factory so it is re-evaluated on
    /// a language change.</summary>
    protected void ShowToast(Func<string>? text, bool isError = false)
    {
        // The factory is stored rather than just its text, so OnLanguageChanged can produce the
        // message again. A null factory clears the toast.
        _toastFactory = text;
        ToastIsError = isError;
        ToastText = text?.Invoke();
    }

    protected void ShowSuccess(string key) => ShowToast(() => Loc[key]);

    protected void ShowFailure(System.Exception ex) =>
        ShowToast(() => ContentErrors.Describe(ex, Loc), isError: true);

    /// <summary>Rebuild the rendered rows from the loaded models.</summary>
    protected void Rebuild()
    {
        Rows.Clear();
        foreach (var m in _models)
            Rows.Add(Wrap(m));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(PageText));
    }

    protected override void OnLanguageChanged()
    {
        // Rows are rebuilt because Wrap may bake localized text into each row, as CardRowViewModel
        // does.
        Rebuild();

        if (_loadError is not null)
            Error = Loc.Format("Content_LoadError",
                ContentErrors.Describe(_loadError, Loc));
        ToastText = _toastFactory?.Invoke();
        OnPropertyChanged(nameof(PageText));
    }

    public override void Dispose()
    {
        _loadCts?.Cancel();
        base.Dispose();
    }
}
