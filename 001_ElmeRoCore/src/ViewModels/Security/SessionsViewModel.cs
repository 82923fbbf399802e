/*
 * Runs a security page with two tabs, people and sign-ins (sessions), plus six KPI tiles and a
 * detail panel for one session. Generated change hooks on the filter properties trigger reloads.
 * Text searches go through Debounce, while dropdown, person and sort changes reload at once, and
 * all of these go back to page 1. Each list load bumps its own version counter, and any response
 * or error from a superseded request is discarded, so only the newest request updates rows and
 * loading state. End commands ask for confirmation, call the API, then refresh stats, both lists
 * and any open detail. Every load entry point returns early when the v2 flag is off.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Formatting;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;
using ElmeRo.Core.Platform;
using ElmeRo.Core.Security;
using ElmeRo.Core.ViewModels;

namespace ElmeRo.Core.ViewModels.Security;

/// <summary>أمن ← الجلسات — التبويبان <c>الأشخاص</c> / <c>تسجيلات الدخول</c>.</summary>
/// <remarks>
/// - پیمایش به «تسجیلات دخولِ یک شخص» با <c>PersonFilter</c> انجام می‌شود.
/// - دیباوس ۴۰۰ ms با <c>CancellationTokenSource</c>.
/// </remarks>
public sealed partial class SessionsViewModel : PageViewModelBase, IAcceptsArgument
{
    /// <summary>
    /// Rows per request for both lists. It is passed as the page size in every V2Query, and the
    /// server's meta then drives the pagers.
    /// </summary>
    public const int PageSize = 25;

    /// <summary>
    /// Interval handed to StartAutoRefresh in LoadAsync, so RefreshAllAsync is rescheduled with
    /// this 30 second period after the first load.
    /// </summary>
    public static readonly TimeSpan LiveRefresh = TimeSpan.FromSeconds(30);

    private readonly ISecurityApi _api;
    private readonly PageServices _services;
    /// <summary>
    /// The pending search delay. Each debounced keystroke cancels the previous source and stores a
    /// new one, and Dispose cancels whatever is still pending.
    /// </summary>
    private CancellationTokenSource? _debounceCts;
    /// <summary>
    /// Request generations. Each load increments its counter and captures the value. Example: load
    /// A gets 1, then load B gets 2. When A returns later it sees 1 != 2 and drops its data, error
    /// and Done call.
    /// </summary>
    private int _peopleVersion;
    private int _sessionsVersion;

    /// <summary>
    /// Raw data from the last accepted response. It is kept so BuildPeople and BuildSessions can
    /// rebuild rows after a language change without fetching again.
    /// </summary>
    private IReadOnlyList<SessionPerson> _people = Array.Empty<SessionPerson>();
    private IReadOnlyList<AuthSession> _sessions = Array.Empty<AuthSession>();

    /// <summary>تأخیر دیباوسِ جستجو — ۴۰۰ ms.</summary>
    public TimeSpan DebounceDelay { get; set; } = TimeSpan.FromMilliseconds(400);

    public SessionsViewModel(PageServices services, ILocalizer loc, TimeProvider clock)
        : base(loc, services.Dispatcher, clock)
    {
        _services = services;
        _api = services.Security;

        // Evaluated once here. A later flag change does not affect this instance, and every load,
        // debounce and detail request checks it first.
        IsUpgradeRequired = !services.Flags.IsV2;

        // Order matters: LoadStatsAsync writes Value by index 0 to 5 in exactly this order.
        // Reordering tiles needs the matching change there.
        Kpis = new[]
        {
            new StatTileViewModel("online", "Sessions_KpiOnline", "Circle24", "Accent.Green"),
            new StatTileViewModel("signedIn", "Sessions_KpiSignedIn", "PersonAvailable24", "Accent.Blue"),
            new StatTileViewModel("open", "Sessions_KpiOpen", "Key24", "Accent.Brand"),
            new StatTileViewModel("devices", "Sessions_KpiDevices", "Desktop24", "Accent.Indigo"),
            new StatTileViewModel("signInsToday", "Sessions_KpiSignInsToday", "ArrowEnter20", "Accent.Teal"),
            new StatTileViewModel("ipsToday", "Sessions_KpiIpsToday", "Globe24", "Accent.Grape"),
        };

        // Option lists and tile labels depend only on Loc. They are built now and built again in
        // OnLanguageChanged.
        BuildOptionLists();
        Translate();
    }

    public bool IsUpgradeRequired { get; }

    /// <summary>محتوا وقتی نشان داده می‌شود که مجوز هست و خطایی نیست.</summary>
    public bool ShowContent => !IsUpgradeRequired && !HasPageError;

    public IReadOnlyList<StatTileViewModel> Kpis { get; }

    public ObservableCollection<PersonRowViewModel> People { get; } = new();

    public ObservableCollection<SessionRowViewModel> Sessions { get; } = new();

    /// <summary>گزینه‌های «حضور» دردسترس.</summary>
    [ObservableProperty] private IReadOnlyList<OptionItem> _presenceOptions = Array.Empty<OptionItem>();

    /// <summary>گزینه‌های «وضعیت».</summary>
    [ObservableProperty] private IReadOnlyList<OptionItem> _statusOptions = Array.Empty<OptionItem>();

    /// <summary>گزینه‌های «نوع دستگاه».</summary>
    [ObservableProperty] private IReadOnlyList<OptionItem> _deviceTypeOptions = Array.Empty<OptionItem>();

    /// <summary>گزینه‌های «سطح ورود».</summary>
    [ObservableProperty] private IReadOnlyList<OptionItem> _surfaceOptions = Array.Empty<OptionItem>();

    /// <summary>کدام تبویب — <c>0</c> اشخاص، <c>1</c> تسجیلات دخول.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPeopleTab))]
    [NotifyPropertyChangedFor(nameof(IsSignInsTab))]
    private int _selectedTab;

    /// <summary>
    /// Only 0 and 1 are meaningful. OnSelectedTabChanged treats any nonzero value as the sign-ins
    /// tab, while here any other value makes both flags false.
    /// </summary>
    public bool IsPeopleTab => SelectedTab == 0;

    public bool IsSignInsTab => SelectedTab == 1;

    // ---------- فیلترها ----------

    [ObservableProperty] private string _peopleSearch = "";
    /// <summary>
    /// An empty string means no filter. It matches the "" value of the Any option and is sent as an
    /// empty query parameter.
    /// </summary>
    [ObservableProperty] private string _presence = "";
    [ObservableProperty] private string _sessionSearch = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _deviceType = "";
    [ObservableProperty] private string _surface = "";

    /// <summary>شخص فیلترشده — از «عرض تسجیلاتِ این شخص» می‌آید.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPersonFilter))]
    [NotifyPropertyChangedFor(nameof(PersonFilterText))]
    private SessionPerson? _personFilter;

    /// <summary>
    /// Starts true, so the first sessions request sorts by "-last_active_at" (newest activity
    /// first). Toggling flips the prefix and reloads page 1.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SortText))]
    private bool _sortDescending = true;

    public Pager PeoplePager { get; } = new();
    public Pager SessionsPager { get; } = new();

    public bool HasPersonFilter => PersonFilter is not null;

    /// <summary>عنوان نوار فیلترِ شخص («تسجیلات دخولِ …»).</summary>
    public string PersonFilterText =>
        PersonFilter is null
            ? ""
            : Loc.Format("Sessions_SessionsOf", PersonFilter.Name ?? $"#{PersonFilter.Id}");

    /// <summary>مقدار پارامتر <c>sort</c> — فقط گزینهٔ رسمی می‌فرستیم.</summary>
    public string Sort => SortDescending ? "-last_active_at" : "last_active_at";

    /// <summary>
    /// Arrow for the sort button, derived from the same flag as Sort.
    /// </summary>
    public string SortText => SortDescending ? "↓" : "↑";

    /// <summary>سطر انتخاب‌شده برای باز شدن جزئیات.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDetail))]
    [NotifyPropertyChangedFor(nameof(ShowLists))]
    private SessionDetailViewModel? _detail;

    /// <summary>
    /// A non-null Detail switches the page from the lists to the detail panel. ShowLists is the
    /// inverse.
    /// </summary>
    public bool HasDetail => Detail is not null;

    public bool ShowLists => Detail is null;

    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// Hidden while loading so the empty state does not flash. IsLoading is shared by both lists,
    /// so a sessions load in flight also suppresses the people empty message.
    /// </summary>
    public bool PeopleEmpty => !IsLoading && People.Count == 0;

    public bool SessionsEmpty => !IsLoading && Sessions.Count == 0;

    // ---------- تغییرِ فیلترها ----------

    partial void OnSelectedTabChanged(int value)
    {
        // Switching tabs reloads that tab's list at its current page, without resetting the pager
        // or cancelling the other tab's request.
        if (value == 0)
        {
            _ = LoadPeopleAsync();
        }
        else
        {
            _ = LoadSessionsAsync();
        }
    }

    /// <summary>
    /// Free-text search is debounced so typing sends one request. The dropdown filters below reload
    /// immediately because each change is a single deliberate pick.
    /// </summary>
    partial void OnPeopleSearchChanged(string value) => Debounce(() => LoadPeopleAsync(resetPage: true));

    partial void OnPresenceChanged(string value) => _ = LoadPeopleAsync(resetPage: true);

    partial void OnSessionSearchChanged(string value) => Debounce(() => LoadSessionsAsync(resetPage: true));

    partial void OnStatusChanged(string value) => _ = LoadSessionsAsync(resetPage: true);

    partial void OnDeviceTypeChanged(string value) => _ = LoadSessionsAsync(resetPage: true);

    partial void OnSurfaceChanged(string value) => _ = LoadSessionsAsync(resetPage: true);

    /// <summary>
    /// A person filter change reloads sessions even if the people tab is showing. ViewSessions
    /// relies on this.
    /// </summary>
    partial void OnPersonFilterChanged(SessionPerson? value) => _ = LoadSessionsAsync(resetPage: true);

    partial void OnSortDescendingChanged(bool value) => _ = LoadSessionsAsync(resetPage: true);

    // ---------- دیباوس ----------

    /// <summary>فقط آخرین تغییرِ جستجو پس از ۴۰۰ ms مهلت اجرا می‌شود.</summary>
    private void Debounce(Func<Task> load)
    {
        // No debounced load is scheduled when the v2 flag is off, which matches the early returns
        // in the load methods.
        if (IsUpgradeRequired)
        {
            return;
        }

        // The previous delay is cancelled even when the new delay is zero, so a stale pending
        // search cannot fire after an immediate one.
        _debounceCts?.Cancel();

        // A zero or negative delay skips the timer and runs the load synchronously on the caller.
        if (DebounceDelay <= TimeSpan.Zero)
        {
            _ = load();
            return;
        }

        // The new source is stored and also kept locally, so this delay is tied to its own token
        // even after a later keystroke replaces the field.
        var cts = _debounceCts = new CancellationTokenSource();

        // The delay uses the injected Clock. The continuation runs on the thread pool and is
        // registered without a token, so it runs after cancellation too and must check IsCanceled
        // itself.
        _ = Task.Delay(DebounceDelay, Clock, cts.Token).ContinueWith(
            t =>
            {
                if (t.IsCanceled)
                {
                    return;
                }

                // The load is posted back to the dispatcher because it touches observable
                // collections and bound properties from a thread-pool continuation.
                Dispatcher.Post(() => _ = load());
            },
            TaskScheduler.Default);
    }

    // ---------- فیلترهای خارجی ----------

    /// <summary>پارامترهای SuperGrid برای اشخاص.</summary>
    public Dictionary<string, string> PeopleFilters() => new()
    {
        ["search"] = PeopleSearch,
        ["presence"] = Presence,
    };

    /// <summary>پارامترهای SuperGrid برای تسجیلات دخول.</summary>
    public Dictionary<string, string> SessionFilters() => new()
    {
        ["user_id"] = PersonFilter?.Id.ToString(CultureInfo.InvariantCulture) ?? "",
        ["status"] = Status,
        ["device_type"] = DeviceType,
        ["surface"] = Surface,
        ["search"] = SessionSearch,
    };

    // ---------- بارگذاری ----------

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (IsUpgradeRequired)
        {
            return;
        }

        // The page error is cleared first, so ShowContent can become true again when this reload
        // succeeds.
        PageError = null;

        // تب فعال اول پر می‌شود و تبِ غیرفعال روی تقاضا.
        var main = IsPeopleTab ? LoadPeopleAsync() : LoadSessionsAsync();

        // Stats and the active tab load in parallel. ConfigureAwait(true) keeps the continuation
        // on the UI context for the property notifications below.
        await Task.WhenAll(LoadStatsAsync(), main).ConfigureAwait(true);

        // ShowContent depends on HasPageError, which may have changed during the loads, so it is
        // raised explicitly once both finish.
        OnPropertyChanged(nameof(ShowContent));

        // Periodic refreshing starts only after LoadAsync. RefreshAllAsync is the callback, with
        // LiveRefresh as the period.
        StartAutoRefresh(LiveRefresh, RefreshAllAsync);
    }

    public async Task RefreshAllAsync()
    {
        if (IsUpgradeRequired)
        {
            return;
        }

        // Unlike LoadAsync, this reloads both lists at their current pages whatever tab is active,
        // so the hidden tab is fresh when shown.
        var tasks = new List<Task> { LoadStatsAsync(), LoadPeopleAsync(), LoadSessionsAsync() };

        if (Detail is not null)
        {
            // A quiet reload, so a background refresh does not raise a notice when the session has
            // vanished or the call fails. The old Detail then stays.
            tasks.Add(LoadDetailAsync(Detail.Session.Id, quiet: true));
        }

        await Task.WhenAll(tasks).ConfigureAwait(true);
    }

    private async Task LoadStatsAsync()
    {
        foreach (var tile in Kpis)
        {
            // A spinner shows only on tiles that have no value yet, so refreshes keep the last
            // numbers visible instead of blanking them.
            tile.IsLoading = tile.Value is null;
        }

        try
        {
            var stats = await _api.GetSessionStatsAsync().ConfigureAwait(true);

            Kpis[0].Value = Formatters.Number(stats.OnlineUsers);
            Kpis[1].Value = Formatters.Number(stats.SignedInUsers);
            Kpis[2].Value = Formatters.Number(stats.OpenSessions);
            Kpis[3].Value = Formatters.Number(stats.Devices);
            Kpis[4].Value = Formatters.Number(stats.SignInsToday);
            Kpis[5].Value = Formatters.Number(stats.IpsToday);
        }
        catch (ApiException ex) when (ex.Kind == ApiErrorKind.Forbidden)
        {
            // Forbidden turns into a whole-page error, not per-tile placeholders.
            FailPage(ex);
        }
        catch (Exception)
        {
            foreach (var tile in Kpis)
            {
                // On any other failure, tiles that never received a value show the dash text, and
                // tiles with earlier values keep them.
                tile.Value ??= Loc["Dash"];
            }
        }
        finally
        {
            // Spinners always clear, whether the call succeeded, was forbidden or failed
            // otherwise.
            foreach (var tile in Kpis)
            {
                tile.IsLoading = false;
            }
        }
    }

    public async Task LoadPeopleAsync(bool resetPage = false)
    {
        if (IsUpgradeRequired)
        {
            return;
        }

        // Filter changes pass resetPage. Pager commands adjust Page themselves and call without
        // it.
        if (resetPage)
        {
            PeoplePager.Page = 1;
        }

        // The version is taken before the await. Every later step compares against it to detect a
        // newer request.
        var version = ++_peopleVersion;
        IsLoading = true;

        try
        {
            // People use no sort parameter, only page, size and the search and presence filters.
            var query = new V2Query(PeoplePager.Page, PageSize, null, PeopleFilters());
            var result = await _api.GetSessionPeopleAsync(query).ConfigureAwait(true);

            // A newer people request has started, so this result is ignored and its finally block
            // skips Done as well.
            if (version != _peopleVersion)
            {
                return;
            }

            _people = result.Data;
            // Server meta updates page bounds before rows are rebuilt, so CanNext and CanPrev
            // reflect this response.
            PeoplePager.Apply(result.Meta);
            BuildPeople();
        }
        catch (Exception ex)
        {
            if (version == _peopleVersion)
            {
                // If no rows are on screen, the failure becomes a page error. Otherwise a
                // transient failure leaves the old rows in place.
                Fail(ex, People.Count == 0);
            }
        }
        finally
        {
            // Only the newest request clears IsLoading. An older request finishing first must not
            // hide the spinner of one still running.
            if (version == _peopleVersion)
            {
                Done();
            }
        }
    }

    public async Task LoadSessionsAsync(bool resetPage = false)
    {
        if (IsUpgradeRequired)
        {
            return;
        }

        if (resetPage)
        {
            SessionsPager.Page = 1;
        }

        // Same versioning as LoadPeopleAsync, with its own counter, so people and sessions
        // requests never supersede each other.
        var version = ++_sessionsVersion;
        IsLoading = true;

        try
        {
            // Unlike people, sessions send Sort and the person, status, device, surface and search
            // filters.
            var query = new V2Query(SessionsPager.Page, PageSize, Sort, SessionFilters());
            var result = await _api.GetSessionsAsync(query).ConfigureAwait(true);

            if (version != _sessionsVersion)
            {
                return;
            }

            _sessions = result.Data;
            SessionsPager.Apply(result.Meta);
            BuildSessions();
        }
        catch (Exception ex)
        {
            if (version == _sessionsVersion)
            {
                Fail(ex, Sessions.Count == 0);
            }
        }
        finally
        {
            if (version == _sessionsVersion)
            {
                Done();
            }
        }
    }

    private void Fail(Exception ex, bool empty)
    {
        // Forbidden always fails the whole page, even with rows shown. Example: a network error
        // with 10 rows visible goes to ShowFailure, while the same error with 0 rows goes to
        // FailPage.
        if (empty || ex is ApiException { Kind: ApiErrorKind.Forbidden })
        {
            FailPage(ex);
        }
        else
        {
            ShowFailure(ex);
        }

        // Raised in both branches because FailPage may set the page error that ShowContent reads.
        OnPropertyChanged(nameof(ShowContent));
    }

    /// <summary>
    /// Both empty flags are raised because IsLoading is shared and either list's empty state may
    /// change.
    /// </summary>
    private void Done()
    {
        IsLoading = false;
        OnPropertyChanged(nameof(PeopleEmpty));
        OnPropertyChanged(nameof(SessionsEmpty));
    }

    // ---------- فرمان‌ها ----------

    [RelayCommand]
    private Task NextPeoplePage()
    {
        // Page is incremented before loading so the query uses the new page. If the request fails,
        // Page keeps the new value until meta is applied again.
        if (!PeoplePager.CanNext)
        {
            return Task.CompletedTask;
        }

        PeoplePager.Page++;
        return LoadPeopleAsync();
    }

    [RelayCommand]
    private Task PrevPeoplePage()
    {
        if (!PeoplePager.CanPrev)
        {
            return Task.CompletedTask;
        }

        PeoplePager.Page--;
        return LoadPeopleAsync();
    }

    [RelayCommand]
    private Task NextSessionsPage()
    {
        if (!SessionsPager.CanNext)
        {
            return Task.CompletedTask;
        }

        SessionsPager.Page++;
        return LoadSessionsAsync();
    }

    [RelayCommand]
    private Task PrevSessionsPage()
    {
        if (!SessionsPager.CanPrev)
        {
            return Task.CompletedTask;
        }

        SessionsPager.Page--;
        return LoadSessionsAsync();
    }

    /// <summary>
    /// Only flips the flag. OnSortDescendingChanged then reloads sessions from page 1.
    /// </summary>
    [RelayCommand]
    private void ToggleSort() => SortDescending = !SortDescending;

    [RelayCommand]
    private void ShowPeople() => SelectedTab = 0;

    [RelayCommand]
    private void ShowSignIns() => SelectedTab = 1;

    /// <summary>«عرض تسجیلاتِ این شخص»: فیلتر، تبویب تسجیلات و بارگذاری.</summary>
    [RelayCommand]
    private void ViewSessions(PersonRowViewModel? row)
    {
        // A command parameter can be null from the view, and that is ignored.
        if (row is null)
        {
            return;
        }

        // The filter is set first, which starts a sessions load. The tab change may start a second
        // one, and the version counter keeps only the latest. If tab 1 is already selected, the
        // generated setter sees no change and only the first load runs.
        PersonFilter = row.Person;
        SelectedTab = 1;
    }

    /// <summary>نوار فیلترِ شخص را پاک می‌کند.</summary>
    [RelayCommand]
    private void ClearPerson() => PersonFilter = null;

    /// <summary>پایانِ هم‌زمانِ همهٔ ورودهای شخص — پس از تأیید.</summary>
    [RelayCommand]
    public async Task EndAllAsync(PersonRowViewModel? row)
    {
        // IsBusy blocks a second end action while a revoke and its refresh are still running.
        if (row is null || IsBusy)
        {
            return;
        }

        // People without a name are shown as "#" plus their id in the confirmation text.
        var name = row.Person.Name ?? $"#{row.Person.Id}";

        // Marked destructive. A declined confirmation returns without calling the API.
        var ok = await _services.Confirm
            .ConfirmAsync(Loc["Sessions_EndAllTitle"], Loc.Format("Sessions_EndAllBody", name), Loc["Sessions_EndAll"], destructive: true)
            .ConfigureAwait(true);

        if (!ok)
        {
            return;
        }

        // Ends every session of the person in one call, then RevokeAsync shows the success key and
        // refreshes everything.
        await RevokeAsync(() => _api.RevokeUserSessionsAsync(row.Person.Id), "Sessions_EndedAll").ConfigureAwait(true);
    }

    /// <summary>پایان یک ورود.</summary>
    [RelayCommand]
    public async Task EndSessionAsync(SessionRowViewModel? row)
    {
        // CanEnd is false for the current session and for closed ones, as computed in
        // BuildSessions, so those rows cannot be ended.
        if (row is null || !row.CanEnd || IsBusy)
        {
            return;
        }

        await EndAsync(row.Session.Id, row.PersonName).ConfigureAwait(true);
    }

    /// <summary>پایان ورودِ باز شده در جزئیات.</summary>
    [RelayCommand]
    public async Task EndDetailAsync()
    {
        // Same guards as the row command, applied to the session open in the detail panel.
        if (Detail is null || !Detail.CanEnd || IsBusy)
        {
            return;
        }

        await EndAsync(Detail.Session.Id, Detail.PersonName).ConfigureAwait(true);
    }

    /// <summary>
    /// Shared by the row and detail commands so both use the same confirmation text and revoke
    /// path.
    /// </summary>
    private async Task EndAsync(long id, string name)
    {
        var ok = await _services.Confirm
            .ConfirmAsync(Loc["Sessions_EndTitle"], Loc.Format("Sessions_EndBody", name), Loc["Sessions_End"], destructive: true)
            .ConfigureAwait(true);

        if (!ok)
        {
            return;
        }

        await RevokeAsync(() => _api.RevokeSessionAsync(id), "Sessions_Ended").ConfigureAwait(true);
    }

    private async Task RevokeAsync(Func<Task> revoke, string successKey)
    {
        // Busy covers the API call and the following refresh, so the end commands stay blocked
        // until the lists reflect the change.
        IsBusy = true;

        try
        {
            await revoke().ConfigureAwait(true);

            ShowNotice(NoticeKind.Success, Loc[successKey]);
            // Refresh after success shows the ended sessions, and reloads the detail quietly if it
            // is still open.
            await RefreshAllAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A validation error with a non-empty server message shows that message verbatim.
            // Every other failure is described by ApiErrors.
            ShowNotice(NoticeKind.Error, ex is ApiException { Kind: ApiErrorKind.Validation, ServerMessage: { Length: > 0 } message }
                ? message
                : ApiErrors.Describe(ex, Loc));
        }
        finally
        {
            // Busy is always released, so a failure does not leave the end commands blocked.
            IsBusy = false;
        }
    }

    // ---------- جزئیات ----------

    [RelayCommand]
    public Task ViewSessionAsync(SessionRowViewModel? row) =>
        row is null ? Task.CompletedTask : LoadDetailAsync(row.Session.Id);

    public async Task LoadDetailAsync(long id, bool quiet = false)
    {
        if (IsUpgradeRequired)
        {
            return;
        }

        // A non-positive id shows not found even in quiet mode, without calling the API.
        if (id <= 0)
        {
            ShowNotice(NoticeKind.Error, Loc["Error_NotFound"]);
            return;
        }

        try
        {
            var session = await _api.GetSessionAsync(id).ConfigureAwait(true);
            // The detail view model is rebuilt from the fetched session with the current time.
            // Replacing Detail raises HasDetail and ShowLists.
            Detail = new SessionDetailViewModel(session, Loc, Clock.GetUtcNow());
        }
        catch (ApiException ex) when (ex.Kind == ApiErrorKind.NotFound)
        {
            // In quiet mode a missing session shows no notice, and the current Detail is left as
            // it was.
            if (!quiet)
            {
                ShowNotice(NoticeKind.Error, Loc["Error_NotFound"]);
            }
        }
        catch (Exception ex)
        {
            if (!quiet)
            {
                ShowFailure(ex);
            }
        }
    }

    [RelayCommand]
    private void CloseDetail() => Detail = null;

    /// <summary>«گزارش‌های عملکرد این کاربر» — به صفحهٔ گزارش عملکرد می‌رود.</summary>
    [RelayCommand]
    private void OpenAuditLog()
    {
        // Null when no detail is open or the session has no user.
        var userId = Detail?.Session.User?.Id;

        // The audit log is filtered by causer_id only for a positive user id. Otherwise it opens
        // unfiltered with a null argument.
        RequestPage(
            "auditLog",
            userId is > 0
                ? new Dictionary<string, string> { ["causer_id"] = userId.Value.ToString(CultureInfo.InvariantCulture) }
                : null);
    }

    // ---------- پیمایش ----------

    public void Apply(object argument)
    {
        // A navigation argument opens the detail for that session id. Both long and int are
        // accepted, and other types are ignored.
        if (argument is long id)
        {
            _ = LoadDetailAsync(id);
        }
        else if (argument is int intId)
        {
            _ = LoadDetailAsync(intId);
        }
    }

    // ---------- ساخت نما ----------

    private void BuildPeople()
    {
        // One timestamp for the whole rebuild, so every row's relative time is measured from the
        // same instant.
        var now = Clock.GetUtcNow();
        // The collection is cleared and refilled, so each rebuild replaces all row view models.
        People.Clear();

        foreach (var person in _people)
        {
            var role = AuditLabels.Role(person.Role, Loc);
            var online = SessionMath.IsOnline(person.Presence);
            var presence = AuditLabels.Of(Loc, "Presence", person.Presence);

            // Presence values other than online and signed_in fall back to gray.
            var accent = person.Presence switch
            {
                "online" => "Accent.Green",
                "signed_in" => "Accent.Blue",
                _ => "Accent.Gray",
            };

            // Last activity falls back to the last session's activity, and the device column shows
            // a dash when the person has no last session.
            People.Add(new PersonRowViewModel(
                person,
                person.Name ?? $"#{person.Id}",
                role,
                online,
                presence,
                accent,
                Loc.Format("Sessions_OpenOfAll", person.OpenSessions, person.SessionsCount),
                BaghdadTime.Relative(person.LastActiveAt ?? person.LastSession?.LastActiveAt, Loc, now),
                person.LastSession is null ? Loc["Dash"] : SessionMath.DeviceSummary(person.LastSession)));
        }

        OnPropertyChanged(nameof(PeopleEmpty));
    }

    private void BuildSessions()
    {
        var now = Clock.GetUtcNow();
        Sessions.Clear();

        foreach (var session in _sessions)
        {
            // With no user the name becomes "#", because a null interpolated id adds nothing. The
            // final argument allows ending only open sessions that are not the current one.
            Sessions.Add(new SessionRowViewModel(
                session,
                session.User?.Name ?? $"#{session.User?.Id}",
                AuditLabels.Role(session.User?.Role, Loc),
                session.Status == "online",
                SessionMath.DeviceSummary(session),
                AuditLabels.Surface(session.Surface, Loc),
                session.Ip ?? Loc["Dash"],
                BaghdadTime.DateTimeText(session.LoginAt),
                BaghdadTime.Relative(session.LastActiveAt, Loc, now),
                AuditLabels.Of(Loc, "SessionStatus", session.Status),
                SessionMath.StatusAccent(session.Status),
                session.IsCurrent,
                SessionMath.IsOpen(session) && !session.IsCurrent));
        }

        // Raised here as well as in Done, because language changes rebuild rows without going
        // through a load.
        OnPropertyChanged(nameof(SessionsEmpty));
    }

    // ---------- گزینه‌ها ----------

    private void BuildOptionLists()
    {
        // Each list starts with an Any option whose value is "", which clears that filter when
        // chosen.
        PresenceOptions = Any("Sessions_AnyPresence")
            .Concat(SessionMath.Presences.Select(p => new OptionItem(p, AuditLabels.Of(Loc, "Presence", p))))
            .ToList();

        StatusOptions = Any("Sessions_AnyStatus")
            .Concat(SessionMath.Statuses.Select(p => new OptionItem(p, AuditLabels.Of(Loc, "SessionStatus", p))))
            .ToList();

        DeviceTypeOptions = Any("Sessions_AnyDevice")
            .Concat(SessionMath.DeviceTypes.Select(p => new OptionItem(p, AuditLabels.Of(Loc, "DeviceType", p))))
            .ToList();

        SurfaceOptions = Any("Sessions_AnySurface")
            .Concat(SessionMath.Surfaces.Select(p => new OptionItem(p, AuditLabels.Surface(p, Loc))))
            .ToList();
    }

    /// <summary>گزینهٔ «هر» با مقدار خالی.</summary>
    private OptionItem[] Any(string key) => [new("", Loc[key])];

    /// <summary>
    /// Only tile labels are translated here. Values are formatted numbers or the dash and are
    /// refreshed by LoadStatsAsync.
    /// </summary>
    private void Translate()
    {
        foreach (var tile in Kpis)
        {
            tile.Label = Loc[tile.LabelKey];
        }
    }

    /// <summary>
    /// Everything is rebuilt from cached data in the new language, with no network request.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        Translate();
        BuildOptionLists();
        BuildPeople();
        BuildSessions();
        OnPropertyChanged(nameof(PersonFilterText));

        if (Detail is not null)
        {
            // The detail is recreated from its existing session, so its text follows the new
            // language and the current time.
            Detail = new SessionDetailViewModel(Detail.Session, Loc, Clock.GetUtcNow());
        }
    }

    public override void Dispose()
    {
        // Cancelling the pending delay stops a queued search from loading after disposal.
        _debounceCts?.Cancel();
        base.Dispose();
    }
}
