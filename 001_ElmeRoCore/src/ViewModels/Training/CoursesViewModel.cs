using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Navigation;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.ViewModels.Training;

/// <summary>
/// The <b>Training</b> → <b>Course</b> screen (<c>CoursesFilter.vue</c>), on
/// v2 (<c>/api/courses</c>).
///
/// Creating and editing a course open a <b>right panel</b>
/// (<c>FormCourse.vue</c>), and <b>Duplicate</b> opens its own panel too;
/// arriving at a course, or opening one created or duplicated, lands straight
/// on that course's <b>detail</b> screen (<c>ShowCourse.vue</c> via
/// <see cref="CourseDetailViewModel"/>).
/// </summary>
public sealed partial class CoursesViewModel : ViewModelBase, ILeaveGuard
{
    /// <summary>Rows per page — <c>x-per-page</c> (<c>courses.md</c>).</summary>
    public const int PerPage = 15;

    private readonly CourseService _service;
    private readonly IConfirmService _confirm;
    private readonly ICourseDocuments _documents;
    private readonly ISessionContext _session;

    /// <summary>Cancels the list request when the search / tab changes again.</summary>
    private CancellationTokenSource? _cts;

    public CoursesViewModel(
        CourseService service,
        ILocalizer loc,
        IConfirmService confirm,
        ICourseDocuments documents,
        ISessionContext session) : base(loc)
    {
        _service = service;
        _confirm = confirm;
        _documents = documents;
        _session = session;

        // Off v2 Tabs stays empty, so Tab resolves to CourseTab.All and the tab strip shows
        // nothing.
        if (service.IsV2)
        {
            Tabs.Add(new CourseTabViewModel(CourseTab.Programs, loc["Tr_courses_tabs_programs"])
            {
                IsSelected = true,
            });
            Tabs.Add(new CourseTabViewModel(CourseTab.Templates, loc["Tr_courses_tabs_templates"]));
            Tabs.Add(new CourseTabViewModel(CourseTab.Archived, loc["Tr_courses_tabs_archived"]));
        }
    }

    // ---------------------------------------------------------------- list

    /// <summary>The tabs (v2 only — <c>courses.md</c>).</summary>
    public ObservableCollection<CourseTabViewModel> Tabs { get; } = new();

    /// <summary>The rows of the current page.</summary>
    public ObservableCollection<CourseRowViewModel> Rows { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isLoading = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    /// <summary>The confirmation line shown after an action succeeds.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    private string? _notice;

    /// <summary>
    /// The search field, sent with the listing request.
    /// </summary>
    [ObservableProperty]
    private string _search = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PagerText))]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand), nameof(NextPageCommand))]
    private int _page = 1;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private int _lastPage = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PagerText))]
    private int _total;

    /// <summary>
    /// The number of players with no course — <c>GET /api/players
    /// /without-course/count</c> behind the banner above the title
    /// (<c>withoutCourse</c>, <c>courses.md</c> §1).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWithoutCourse))]
    private int _withoutCourse;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowList), nameof(HasPanel))]
    private object? _panel;

    /// <summary>
    /// WithoutCourseText is a computed string, so it needs its own change notice whenever the count
    /// changes.
    /// </summary>
    partial void OnWithoutCourseChanged(int value) => OnPropertyChanged(nameof(WithoutCourseText));

    /// <summary>Whether the course service runs against v2.</summary>
    public bool IsV2 => _service.IsV2;

    /// <summary>
    /// The tab the listing runs against (<c>courses.md</c>). Off v2 there are
    /// no server-side tabs and the listing is just <c>all=1</c>.
    /// </summary>
    public CourseTab Tab => Tabs.FirstOrDefault(t => t.IsSelected)?.Tab ?? CourseTab.All;

    /// <summary>Whether the body shows the list (<c>v-if="!edit &amp;&amp; !show"</c>).</summary>
    public bool ShowList => Panel is null;

    /// <summary>Whether a form or detail screen is open (<c>v-else</c>).</summary>
    public bool HasPanel => Panel is not null;

    public bool HasError => !string.IsNullOrEmpty(Error);

    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    /// <summary>
    /// Whether the list is empty (<c>No data</c>).
    /// </summary>
    public bool IsEmpty => !IsLoading && Rows.Count == 0 && !HasError;

    /// <summary>Whether the count banner is shown (<c>v-if="withoutCourse &gt; 0"</c>).</summary>
    public bool HasWithoutCourse => IsV2 && WithoutCourse > 0;

    public string WithoutCourseText => Loc.Format("Tr_courses_withoutCourse", WithoutCourse);

    /// <summary>
    /// <c>Lines a-b of n</c>, <c>Tr_Common_pagination</c>.
    /// </summary>
    public string PagerText
    {
        get
        {
            // With nothing to count the pager shows an empty line rather than "1-0 of 0".
            if (Total == 0)
            {
                return "";
            }
            // For page 3 with 15 rows and Total 40, first is 31 and last is min(40, 31 + 10 - 1) =
            // 40, giving "31-40 of 40".
            int first = (Page - 1) * PerPage + 1;
            int last = Math.Min(Total, first + Rows.Count - 1);
            // When Rows is empty on a non-empty Total (e.g. a page past the end), last falls below
            // first, so first is shown twice instead of an inverted range.
            return Loc.Format("Tr_Common_pagination", first, Math.Max(first, last), Total);
        }
    }

    // --------------------------------------------------------- commands

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Cancelling the previous source makes an older, slower response return early instead of
        // overwriting rows from a newer search, tab or page. The old source is not disposed here.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        IsLoading = true;
        Error = null;
        try
        {
            TrainingPage<Course> page = await _service.ListAsync(
                Tab, Page, PerPage, Search, cts.Token);
            // The service may complete without observing the token, so a superseded result is
            // dropped here rather than relying on an exception.
            if (cts.IsCancellationRequested)
            {
                return;
            }
            Rows.Clear();
            foreach (Course course in page.Items)
            {
                Rows.Add(new CourseRowViewModel(course, IsV2, Loc));
            }
            LastPage = page.LastPage;
            Total = page.Total;
            OnPropertyChanged(nameof(PagerText));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (cts.IsCancellationRequested)
            {
                return;
            }
            Rows.Clear();
            Error = TrainingErrors.Describe(ex, Loc);
        }
        finally
        {
            // Only the newest request clears the spinner; a cancelled one finishing later must not
            // hide the loading state of the request that replaced it.
            if (ReferenceEquals(cts, _cts))
            {
                IsLoading = false;
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        // The banner count is fired after every list load, including a failed or superseded one,
        // and is not awaited so it never delays or fails the list.
        if (IsV2)
        {
            _ = LoadWithoutCourseAsync();
        }
    }

    /// <summary>
    /// The count banner — <c>GET /api/players/without-course/count</c>
    /// (<c>Courses/Index.vue</c> <c>fetchWithoutCourse</c>). A quiet line of
    /// its own: a failure or a zero leaves it hidden (<c>courses.md</c> §3).
    /// </summary>
    private async Task LoadWithoutCourseAsync()
    {
        try
        {
            WithoutCourse = await _service.CountPlayersWithoutCourseAsync();
        }
        catch (Exception)
        {
            // Any failure hides the banner by forcing zero, since HasWithoutCourse needs a
            // positive count.
            WithoutCourse = 0;
        }
    }

    [RelayCommand]
    public Task ApplySearchAsync()
    {
        // A new search may have fewer pages, so the page is reset to 1 before refetching.
        Page = 1;
        return LoadAsync();
    }

    /// <summary>A tab change resets <c>page</c> and refetches (<c>courses.md</c>).</summary>
    [RelayCommand]
    public Task SelectTabAsync(CourseTabViewModel? tab)
    {
        if (tab is null)
        {
            return Task.CompletedTask;
        }
        foreach (CourseTabViewModel candidate in Tabs)
        {
            // Exactly one tab ends up selected; Tab reads the first selected one.
            candidate.IsSelected = ReferenceEquals(candidate, tab);
        }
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

    /// <summary>
    /// The outgoing panel is disposed before being replaced, so every path that swaps or closes a
    /// panel releases it exactly once.
    /// </summary>
    private void ShowPanel(object? panel)
    {
        (Panel as IDisposable)?.Dispose();
        Panel = panel;
    }

    [RelayCommand]
    public void ClosePanel()
    {
        // Only the detail screen can veto closing; forms and the copy and assign panels close
        // without asking.
        if (Panel is CourseDetailViewModel detail && !detail.ConfirmLeave())
        {
            return;
        }
        ShowPanel(null);
    }

    /// <summary>
    /// The page <b>+</b> button (<c>FreeButtonSolidPrimary</c>) and the link
    /// under an empty list — open <b>FormCourse</b> in "new" mode.
    /// </summary>
    [RelayCommand]
    public void Add()
    {
        // A new course started from the Templates tab is created as a template.
        var form = new CourseFormViewModel(_service, Loc, null, Tab == CourseTab.Templates);
        form.Cancelled = () => ShowPanel(null);
        form.Saved = (id, created) =>
        {
            Notice = Loc["Tr_Common_saved"];
            // The reload runs alongside opening the detail screen; it does not wait for the list.
            _ = LoadAsync();
            if (created)
            {
                // A new course lands on its own detail screen.
                Open(id);
            }
            else
            {
                ShowPanel(null);
            }
        };
        ShowPanel(form);
    }

    /// <summary><see cref="Add"/> in "edit" mode (<c>courses.md</c> §3).</summary>
    [RelayCommand]
    public void Edit(CourseRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }
        var form = new CourseFormViewModel(_service, Loc, row.Course, false);
        form.Cancelled = () => ShowPanel(null);
        form.Saved = (_, _) =>
        {
            ShowPanel(null);
            Notice = Loc["Tr_Common_saved"];
            _ = LoadAsync();
        };
        ShowPanel(form);
    }

    /// <summary>
    /// A table row's <c>row-clicked</c> (<c>CourseTable.vue</c>).
    /// </summary>
    [RelayCommand]
    public void OpenRow(CourseRowViewModel? row)
    {
        if (row is not null)
        {
            Open(row.Course.Id);
        }
    }

    /// <summary>Opens the course's detail screen (<c>ShowCourse.vue</c>).</summary>
    public CourseDetailViewModel Open(int courseId)
    {
        var detail = new CourseDetailViewModel(
            _service, Loc, _confirm, _documents, _session, courseId)
        {
            BackRequested = () => ShowPanel(null),

            // Changes made on the detail screen reload the list
            ListChanged = () => _ = LoadAsync(),
        };
        // Set after construction because the handler refers back to this method, letting the
        // detail screen open another course in the same panel slot.
        detail.OpenCourse = Open;
        ShowPanel(detail);
        // Not awaited so the panel appears at once; the detail screen reports its own loading and
        // errors.
        _ = detail.LoadAsync();
        return detail;
    }

    /// <summary>
    /// <b>Duplicate</b> — <c>DuplicateCourse.vue</c>: opens the copy panel;
    /// once the copy is made, the new course's detail screen opens with the
    /// result line.
    /// </summary>
    [RelayCommand]
    public void Copy(CourseRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }
        var copy = new CopyCourseViewModel(_service, Loc, row.Course);
        copy.Cancelled = () => ShowPanel(null);
        copy.Copied = result =>
        {
            // The partial-copy line is shown on the result panel itself
            // (courses.md §3), not here
            Notice = result.Partial ? null : result.Message(Loc);
            _ = LoadAsync();
            // The returned detail is used at once to place the result line on it, before its own
            // load finishes.
            CourseDetailViewModel detail = Open(result.CourseId);
            if (result.Partial)
            {
                detail.Error = result.Message(Loc);
            }
            else
            {
                detail.Notice = result.Message(Loc);
            }
        };
        ShowPanel(copy);
    }

    /// <summary>
    /// <b>Assign</b> — the course-setting panel (<c>AssignCourse.vue</c>,
    /// <c>POST /api/courses/{id}/assign</c>).
    /// </summary>
    [RelayCommand]
    public void Assign(CourseRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }
        var assign = new AssignCourseViewModel(_service, Loc, row.Course);
        assign.Closed = () => ShowPanel(null);
        // Finishing only reloads the list; the panel stays open until Closed is raised.
        assign.Finished = () => _ = LoadAsync();
        ShowPanel(assign);
    }

    /// <summary>
    /// <b>Archive</b> / <b>Unarchive</b> (<c>courses.md</c> §3), v2 only; the
    /// list reloads afterwards.
    /// </summary>
    [RelayCommand]
    public async Task ToggleArchiveAsync(CourseRowViewModel? row)
    {
        // Archiving has no server-side meaning off v2, so the command silently does nothing there.
        if (row is null || !IsV2)
        {
            return;
        }
        string? error = null;
        try
        {
            // The new state is the inverse of what the row shows, so a stale row toggles from its
            // displayed state.
            await _service.SetArchivedAsync(row.Course.Id, !row.IsArchived);
            Notice = Loc["Tr_Common_saved"];
        }
        catch (Exception ex)
        {
            error = TrainingErrors.Describe(ex, Loc);
        }
        // The list reloads after success or failure alike; LoadAsync clears Error first, so the
        // failure is shown once the reload has finished.
        await LoadAsync();
        if (error is not null)
        {
            Error = error;
        }
    }

    /// <summary>
    /// <b>Delete</b> — confirmed with the hint below it (<c>FormCourse.vue</c>
    /// <c>onDelete</c>). Off v2 this does nothing.
    /// </summary>
    [RelayCommand]
    public async Task DeleteAsync(CourseRowViewModel? row)
    {
        if (row is null || !IsV2)
        {
            return;
        }
        if (!_confirm.Confirm(
                Loc["Tr_Common_deleteTitle"],
                Loc.Format("Tr_Common_deleteMessage", row.Title) + "\n" + Loc["Tr_courses_deleteHint"],
                Loc["Tr_Common_delete"],
                Loc["Tr_Common_cancel"],
                destructive: true))
        {
            return;
        }
        string? error = null;
        try
        {
            await _service.DeleteAsync(row.Course.Id);
            Notice = Loc["Tr_Common_deleted"];
        }
        catch (Exception ex)
        {
            error = TrainingErrors.Describe(ex, Loc);
        }
        // Same as archive: the reload runs whether the delete succeeded or not.
        await LoadAsync();
        if (error is not null)
        {
            Error = error;
        }
    }

    /// <summary>Leaving guard — a panel with unsaved input (<see cref="ILeaveGuard"/>).</summary>
    public bool ConfirmLeave() => Panel is not CourseDetailViewModel detail || detail.ConfirmLeave();

    protected override void OnLanguageChanged()
    {
        foreach (CourseTabViewModel tab in Tabs)
        {
            // Any tab other than Templates and Archived is labelled as Programs.
            tab.Label = tab.Tab switch
            {
                CourseTab.Templates => Loc["Tr_courses_tabs_templates"],
                CourseTab.Archived => Loc["Tr_courses_tabs_archived"],
                _ => Loc["Tr_courses_tabs_programs"],
            };
        }
        // The section count is cached per course on the row
        var rows = Rows.Select(r => new CourseRowViewModel(r.Course, IsV2, Loc)).ToList();
        Rows.Clear();
        foreach (CourseRowViewModel row in rows)
        {
            Rows.Add(row);
        }
        OnPropertyChanged(nameof(WithoutCourseText));
        OnPropertyChanged(nameof(PagerText));
    }

    public override void Dispose()
    {
        // Cancels any list request in flight so its result is dropped after disposal.
        _cts?.Cancel();
        (Panel as IDisposable)?.Dispose();
        base.Dispose();
    }
}
