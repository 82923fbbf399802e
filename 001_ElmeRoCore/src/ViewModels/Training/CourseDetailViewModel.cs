/*
 * Drives the course detail screen. It loads one course by id, fills the header rows and badges,
 * and hosts a builder sub-view-model alongside a lazily built preview ("statement") tab. Edit,
 * assign and copy each open in a single Dialog slot. LoadAsync has to run first: it sets Course,
 * calls Fill, and only then lets the builder load its body. The preview is built from a cached
 * tree in _previewTree, which is replaced or dropped whenever the builder reports a save. The host
 * screen supplies BackRequested, OpenCourse and ListChanged, and most failures here become Error
 * text instead of propagating.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Overview;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.ViewModels.Training;

/// <summary>Course detail: header info, actions and the tabs builder ↔ preview («The statement»).</summary>
public sealed partial class CourseDetailViewModel : ViewModelBase
{
    private readonly CourseService _service;
    private readonly IConfirmService _confirm;
    private readonly ICourseDocuments _documents;
    private readonly ISessionContext _session;

    /// <summary>
    /// The cached tree behind Preview; null means the next LoadPreviewAsync call must obtain it
    /// again. OnSavedTreeChanged, LoadPreviewAsync and OnLanguageChanged all read or reset it.
    /// </summary>
    private CourseTree? _previewTree;

    public CourseDetailViewModel(CourseService service, ILocalizer loc, IConfirmService confirm, ICourseDocuments documents, ISessionContext session, int courseId) : base(loc)
    {
        _service = service;
        _confirm = confirm;
        _documents = documents;
        _session = session;
        CourseId = courseId;

        // The builder gets ShowDialog so its own sub-screens use the same Dialog slot, and
        // SavedTreeChanged lets each save refresh the preview and the course list.
        Builder = new CourseBuilderViewModel(service, loc, confirm, courseId, ShowDialog)
        {
            SavedTreeChanged = OnSavedTreeChanged,
        };
        // HasUnsavedChanges only forwards Builder.HasChanges, so its change notification has to be
        // relayed by hand or bindings to it would never update.
        Builder.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CourseBuilderViewModel.HasChanges))
            {
                OnPropertyChanged(nameof(HasUnsavedChanges));
            }
        };
    }

    public int CourseId { get; }

    /// <summary>False when the server doesn't support the builder endpoints.</summary>
    public bool IsV2 => _service.IsV2;

    public CourseBuilderViewModel Builder { get; }

    public bool HasError => !string.IsNullOrEmpty(Error);

    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    public bool HasDialog => Dialog is not null;

    /// <summary>The body (tabs) shows only when there is no full-size sub-screen open.</summary>
    public bool ShowBody => !HasDialog && Course is not null && !IsLoading;

    public ObservableCollection<InfoItem> Info { get; } = new();

    public ObservableCollection<string> Badges { get; } = new();

    [ObservableProperty]
    private string _createdText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBody))]
    private bool _isLoading = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBody), nameof(Title), nameof(Subtitle), nameof(IsArchived), nameof(ArchiveText))]
    private Course? _course;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBody))]
    private bool _notFound;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    private string? _notice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDialog), nameof(ShowBody))]
    private object? _dialog;

    /// <summary>0 — builder (drafts), 1 — statement (preview).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBuilderTab), nameof(IsPreviewTab))]
    private int _selectedTab;

    public bool IsBuilderTab => SelectedTab == 0;

    public bool IsPreviewTab => SelectedTab == 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreview))]
    private PreviewViewModel? _preview;

    [ObservableProperty]
    private bool _isPreviewLoading;

    public bool HasPreview => Preview is not null;

    public bool IsArchived => Course?.IsArchived ?? false;

    public string ArchiveText => IsArchived ? Loc["Tr_courses_unarchive"] : Loc["Tr_courses_archive"];

    [ObservableProperty]
    private string? _notes;

    [ObservableProperty]
    private string? _details;

    /// <summary>
    /// A null, empty or whitespace-only title falls back to the localized "untitled" text.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Course?.Title) ? Loc["Tr_builder_untitled"] : Course!.Title;

    public string? Subtitle
    {
        get
        {
            // The player's name wins; without a player, templates get a hint and other courses get
            // no subtitle at all.
            var player = Course?.Player;
            return player is null
                ? ((Course?.IsTemplate ?? false) ? Loc["Tr_courses_templateHint"] : null)
                : Loc.Format("Tr_builder_forPlayer", player.Name);
        }
    }

    public bool HasUnsavedChanges => Builder.HasChanges;

    /// <summary>The screen handles going back.</summary>
    public Action? BackRequested { get; set; }

    /// <summary>«Copy» created a new course — the screen opens it.</summary>
    public Func<int, CourseDetailViewModel?>? OpenCourse { get; set; }

    /// <summary>The course list is to be refreshed (delete/copy/edit changed the data).</summary>
    public Action? ListChanged { get; set; }

    /// <summary>
    /// Any previous dialog is disposed before it is replaced, so passing null both closes and
    /// releases the current sub-screen.
    /// </summary>
    private void ShowDialog(object? dialog)
    {
        (Dialog as IDisposable)?.Dispose();
        Dialog = dialog;
    }

    /// <summary>
    /// The first switch to the statement tab starts a fire-and-forget load; LoadPreviewAsync
    /// catches its own errors and reports them through Error.
    /// </summary>
    partial void OnSelectedTabChanged(int value)
    {
        if (value == 1 && Preview is null)
        {
            _ = LoadPreviewAsync();
        }
    }

    /// <summary>
    /// Invoked by the builder after a save.
    /// </summary>
    private void OnSavedTreeChanged(CourseTree tree)
    {
        if (IsV2)
        {
            // Right after a save the builder has the full tree (API v2)
            _previewTree = tree;
            Preview = new PreviewViewModel(tree, Loc);
        }
        else
        {
            // On v1 the tree comes from the server — drop the cache and reload it if the statement is shown.
            _previewTree = null;
            Preview = null;
            if (IsPreviewTab)
            {
                _ = LoadPreviewAsync();
            }
        }

        // Fired in both branches, because a save changes the data the course list shows.
        ListChanged?.Invoke();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // State is reset before the fetch so a retry clears an earlier error or not-found flag.
        IsLoading = true;
        Error = null;
        NotFound = false;
        try
        {
            Course = await _service.GetAsync(CourseId);
            Fill();
        }
        catch (ApiException ex) when (ex.Kind == ApiErrorKind.NotFound)
        {
            // A missing course sets a flag for its own screen state instead of an error message.
            NotFound = true;
        }
        catch (Exception ex)
        {
            Error = TrainingErrors.Describe(ex, Loc);
        }
        finally
        {
            IsLoading = false;
        }

        // The header comes first (spinner disappears), the builder loads its own body right after.
        if (Course is not null)
        {
            // Runs only when the header loaded, and sits outside the try, so the catch blocks
            // above do not cover it.
            await Builder.LoadAsync();
        }
    }

    private void Fill()
    {
        var course = Course;
        // Both collections are cleared first, so repeated calls (reload, language change) don't
        // duplicate rows.
        Info.Clear();
        Badges.Clear();
        if (course is null)
        {
            return;
        }

        if (IsV2)
        {
            Badges.Add(course.IsArchived ? Loc["Tr_courses_archived"] : Loc["Tr_courses_active"]);
            if (course.IsTemplate)
            {
                Badges.Add(Loc["Tr_courses_template"]);
            }
        }

        Info.Add(new InfoItem(Loc["Tr_fields_player"], course.Player?.Name ?? (course.IsTemplate ? Loc["Tr_courses_template"] : "—")));
        Info.Add(new InfoItem(Loc["Tr_fields_captain"], course.Captain?.Name ?? "—"));
        // The price is parsed only when HasPrice accepts it; after CleanNumber it is parsed with
        // the invariant culture and then formatted as money for the current language.
        Info.Add(new InfoItem(Loc["Tr_fields_price"], TrainingText.HasPrice(course.Price) ? Formatters.Money(decimal.Parse(TrainingText.CleanNumber(course.Price), CultureInfo.InvariantCulture), Loc) : "—"));
        Info.Add(new InfoItem(Loc["Tr_fields_weight"], string.IsNullOrWhiteSpace(course.Weight) ? "—" : course.Weight));
        // The period row appears only on V2 and only when at least one end is set; a missing end
        // prints as a dash, giving "<start> → —".
        if (IsV2 && (!string.IsNullOrEmpty(course.StartsOn) || !string.IsNullOrEmpty(course.EndsOn)))
        {
            Info.Add(new InfoItem(Loc["Tr_fields_period"], (course.StartsOn ?? "—") + " → " + (course.EndsOn ?? "—")));
        }

        Notes = TrainingText.Optional(course.Notes);
        Details = TrainingText.Optional(course.Details);
        CreatedText = Loc["Tr_fields_createdAt"] + ": " + TrainingText.FormatApiDate(course.CreatedAt);
    }

    [RelayCommand]
    private void SelectTab(string? tab)
    {
        // Any value other than "preview", null included, selects the builder tab.
        SelectedTab = tab == "preview" ? 1 : 0;
    }

    /// <summary>
    /// The statement tree: the builder's saved state on V2, loaded lazily from the server otherwise.
    /// </summary>
    public async Task<CourseTree?> LoadPreviewAsync()
    {
        if (_previewTree is not null)
        {
            // With a cached tree no request is made; the Preview is created only when it doesn't
            // already exist.
            Preview ??= new PreviewViewModel(_previewTree, Loc);
            return _previewTree;
        }

        IsPreviewLoading = true;
        try
        {
            // On V2 the builder's saved tree is used with no server call.
            var tree = IsV2 ? Builder.Saved : await _service.GetTreeAsync(CourseId);
            _previewTree = tree;
            Preview = new PreviewViewModel(tree, Loc);
            return tree;
        }
        catch (Exception ex)
        {
            // A failure sets Error and returns null, and PrintAsync relies on that null to skip
            // printing.
            Error = TrainingErrors.Describe(ex, Loc);
            return null;
        }
        finally
        {
            IsPreviewLoading = false;
        }
    }

    [RelayCommand]
    private void Back()
    {
        if (!ConfirmLeave())
        {
            return;
        }

        BackRequested?.Invoke();
    }

    /// <summary>True when going home is allowed (the user confirmed losing unsaved changes, if any).</summary>
    public bool ConfirmLeave()
    {
        // Leaving needs no prompt when nothing is unsaved; otherwise the user must accept a
        // destructive confirmation.
        return !HasUnsavedChanges || _confirm.Confirm(Loc["Tr_Common_leaveTitle"], Loc["Tr_Common_leaveMessage"], Loc["Tr_Common_leave"], Loc["Tr_Common_cancel"], destructive: true);
    }

    [RelayCommand]
    private void Edit()
    {
        if (Course is null)
        {
            return;
        }

        // The form closes through ShowDialog(null); a successful save also shows a notice,
        // refreshes the list and reloads the header.
        var form = new CourseFormViewModel(_service, Loc, Course);
        form.Cancelled = () => ShowDialog(null);
        form.Saved = (_, _) =>
        {
            ShowDialog(null);
            Notice = Loc["Tr_Common_saved"];
            ListChanged?.Invoke();
            // ReloadCourseAsync catches its own exceptions, turning them into Error, so the task
            // is discarded here.
            _ = ReloadCourseAsync();
        };
        ShowDialog(form);
    }

    /// <summary>
    /// Unlike LoadAsync, this doesn't toggle IsLoading, so the body stays visible during the
    /// refresh instead of giving way to the spinner.
    /// </summary>
    private async Task ReloadCourseAsync()
    {
        try
        {
            Course = await _service.GetAsync(CourseId);
            Fill();
        }
        catch (Exception ex)
        {
            Error = TrainingErrors.Describe(ex, Loc);
        }
    }

    [RelayCommand]
    private void Assign()
    {
        if (Course is null)
        {
            return;
        }

        var assign = new AssignCourseViewModel(_service, Loc, Course);
        assign.Closed = () => ShowDialog(null);
        // Finished only refreshes the list; the dialog remains open until Closed is invoked.
        assign.Finished = () => ListChanged?.Invoke();
        ShowDialog(assign);
    }

    [RelayCommand]
    private void Copy()
    {
        if (Course is null)
        {
            return;
        }

        var copy = new CopyCourseViewModel(_service, Loc, Course);
        copy.Cancelled = () => ShowDialog(null);
        copy.Copied = result =>
        {
            ShowDialog(null);
            ListChanged?.Invoke();
            // The host opens the new course; if OpenCourse is unset or returns null, the result
            // message is shown nowhere.
            var opened = OpenCourse?.Invoke(result.CourseId);
            if (opened is not null)
            {
                if (result.Partial)
                {
                    // A partial copy is reported as an error on the new screen, a complete one as
                    // a notice.
                    opened.Error = result.Message(Loc);
                }
                else
                {
                    opened.Notice = result.Message(Loc);
                }
            }
        };
        ShowDialog(copy);
    }

    [RelayCommand]
    public async Task PrintAsync()
    {
        if (Course is null)
        {
            return;
        }

        // On V2 the builder's saved tree is printed directly; on v1 it goes through
        // LoadPreviewAsync, which returns null after setting Error, and then nothing is printed.
        var tree = IsV2 ? Builder.Saved : await LoadPreviewAsync();
        if (tree is null)
        {
            return;
        }

        // The gym name may be null when there is no current session or gym.
        var sheet = CoursePrintSheet.Build(Course, tree, _session.Current?.User.Gym?.Name, Loc);
        try
        {
            _documents.Print(sheet);
        }
        catch (Exception)
        {
            // Every print exception is reduced to the same generic message.
            Error = Loc["Tr_Common_printFailed"];
        }
    }

    [RelayCommand]
    public async Task DownloadPdfAsync()
    {
        // The PDF download exists only on V2; otherwise the command does nothing.
        if (Course is null || !IsV2)
        {
            return;
        }

        try
        {
            var bytes = await _service.GetPdfAsync(CourseId, Loc.Language);
            // Course id 42 gives "course-42.pdf"; the invariant culture keeps the digits free of
            // locale formatting.
            await _documents.OpenPdfAsync(bytes, "course-" + CourseId.ToString(CultureInfo.InvariantCulture) + ".pdf");
        }
        catch (Exception ex)
        {
            Error = TrainingErrors.Describe(ex, Loc);
        }
    }

    [RelayCommand]
    public async Task ToggleArchiveAsync()
    {
        if (Course is null || !IsV2)
        {
            return;
        }

        try
        {
            // The flag sent is the inverse of the currently loaded state, and the reload then
            // shows what the server stored.
            await _service.SetArchivedAsync(CourseId, !Course.IsArchived);
            Notice = Loc["Tr_Common_saved"];
            ListChanged?.Invoke();
            await ReloadCourseAsync();
        }
        catch (Exception ex)
        {
            Error = TrainingErrors.Describe(ex, Loc);
        }
    }

    [RelayCommand]
    public async Task DeleteAsync()
    {
        if (Course is null || !IsV2)
        {
            return;
        }

        // The message joins the title-based text and the delete hint with a newline.
        if (!_confirm.Confirm(Loc["Tr_Common_deleteTitle"], Loc.Format("Tr_Common_deleteMessage", Title) + "\n" + Loc["Tr_courses_deleteHint"], Loc["Tr_Common_delete"], Loc["Tr_Common_cancel"], destructive: true))
        {
            return;
        }

        try
        {
            await _service.DeleteAsync(CourseId);
            // The list is refreshed before the screen is closed, so it no longer contains the
            // deleted course.
            ListChanged?.Invoke();
            BackRequested?.Invoke();
        }
        catch (Exception ex)
        {
            Error = TrainingErrors.Describe(ex, Loc);
        }
    }

    protected override void OnLanguageChanged()
    {
        // Fill rebuilds the localized header rows; the computed texts that aren't observable
        // fields need explicit notifications.
        Fill();
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(ArchiveText));
        if (_previewTree is not null)
        {
            // The preview is rebuilt from the cached tree so it is recreated with the current Loc.
            Preview = new PreviewViewModel(_previewTree, Loc);
        }
    }

    public override void Dispose()
    {
        (Dialog as IDisposable)?.Dispose();
        Builder.Dispose();
        base.Dispose();
    }
}
