/*
 * Base for detail pages that turns action results and load failures into bindable state, raises
 * navigation requests for a host to handle, and drives a periodic refresh on the UI dispatcher.
 * StartAutoRefresh can be called again to replace the timer, and Dispose stops it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Platform;

namespace ElmeRo.Core.ViewModels;

/// <summary>
/// Shared shape for a detail page: an inline <see cref="Notice"/> for action feedback, a
/// <see cref="PageError"/> for the load that failed (a <c>403</c> maps to the dedicated
/// <see cref="IsForbidden"/> empty state rather than the generic error), plus plumbing for
/// auto-refresh and page navigation.
/// </summary>
public abstract partial class PageViewModelBase : ViewModelBase, IRequestsNavigation
{
    /// <summary>
    /// At most one refresh timer exists at a time.
    /// </summary>
    private ITimer? _timer;

    protected PageViewModelBase(ILocalizer loc, IUiDispatcher dispatcher, TimeProvider clock) : base(loc)
    {
        Dispatcher = dispatcher;
        Clock = clock;
    }

    protected IUiDispatcher Dispatcher { get; }
    protected TimeProvider Clock { get; }
    public event EventHandler<PageRequest>? NavigationRequested;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice), nameof(NoticeIsError), nameof(NoticeIsSuccess))]
    private string? _notice;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NoticeIsError), nameof(NoticeIsSuccess))]
    private NoticeKind _noticeKind;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPageError))]
    private string? _pageError;

    [ObservableProperty]
    private bool _isForbidden;

    [ObservableProperty]
    private bool _isLoading;

    public bool HasNotice => !string.IsNullOrEmpty(Notice);
    public bool NoticeIsError => HasNotice && NoticeKind == NoticeKind.Error;
    public bool NoticeIsSuccess => HasNotice && NoticeKind == NoticeKind.Success;

    public bool HasPageError => !string.IsNullOrEmpty(PageError);

    /// <summary>
    /// Raised by string name so that a ShowContent property on the page updates whenever PageError
    /// changes.
    /// </summary>
    partial void OnPageErrorChanged(string? value) => OnPropertyChanged("ShowContent");

    public void ShowNotice(NoticeKind kind, string message)
    {
        // The kind is set first, so the notifications raised by Notice's change already read the
        // new kind.
        NoticeKind = kind;
        Notice = message;
    }

    [RelayCommand]
    public void ClearNotice() => Notice = null;

    protected void ShowFailure(Exception ex) => ShowNotice(NoticeKind.Error, ApiErrors.Describe(ex, Loc));

    protected void FailPage(Exception ex)
    {
        // Only a Forbidden ApiException sets this, so any other failure clears a flag left by an
        // earlier 403.
        IsForbidden = ex is ApiException { Kind: ApiErrorKind.Forbidden };
        PageError = IsForbidden ? Loc["Error_Forbidden"] : Loc.Format("Page_LoadError", ApiErrors.Describe(ex, Loc));
    }

    protected void RequestPage(string key, object? argument = null) =>
        NavigationRequested?.Invoke(this, new PageRequest(key, argument));

    protected void StartAutoRefresh(TimeSpan every, Func<Task> refresh)
    {
        // Disposing the previous timer first stops two timers from firing after a second call.
        _timer?.Dispose();
        // Due time and period are both every, so with 30 seconds the first refresh runs at 30 s,
        // then at 60 s, and so on. The returned task is discarded, so ticks do not wait for it.
        _timer = Clock.CreateTimer(_ => Dispatcher.Post(() => _ = refresh()), null, every, every);
    }

    public override void Dispose()
    {
        // Setting the field to null makes a repeated Dispose skip the timer.
        _timer?.Dispose();
        _timer = null;
        base.Dispose();
    }
}
