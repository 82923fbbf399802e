/*
 * Lets the user edit a course as a tree of days, then muscles, then exercises, in one of two modes
 * chosen by the service. In draft mode, each edit replaces the immutable _draft tree through
 * CourseTreeOps, and SaveAsync sends the whole tree to the server at once; Discard returns to
 * _saved. Otherwise each add or remove is sent at once through WriteAsync, which then re-reads the
 * saved tree from the server. After any tree change, Rebuild recreates every child view model from
 * _draft, and each child gets callbacks that capture its own day, muscle and exercise records.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.ViewModels.Training;

public sealed partial class CourseBuilderViewModel : ViewModelBase
{
    /// <summary>
    /// Source of the tree, the libraries and all server writes; IsV2 on it picks draft or immediate
    /// mode.
    /// </summary>
    private readonly CourseService _service;
    private readonly IConfirmService _confirm;
    /// <summary>
    /// Receives a dialog view model to show, and receives null when a dialog closes.
    /// </summary>
    private readonly Action<object?> _showDialog;

    /// <summary>
    /// Library lists loaded once in LoadAsync; Rebuild uses them to offer only days and muscles not
    /// already in use.
    /// </summary>
    private IReadOnlyList<LibraryItem> _libDays = Array.Empty<LibraryItem>();
    private IReadOnlyList<LibraryItem> _libMuscles = Array.Empty<LibraryItem>();
    /// <summary>
    /// Last tree read from or returned by the server; _draft starts equal to it and moves away as
    /// edits are made.
    /// </summary>
    private CourseTree _saved = CourseTree.Empty;
    private CourseTree _draft = CourseTree.Empty;

    public ObservableCollection<BuilderDayViewModel> Days { get; } = new();
    public ObservableCollection<OptionItem> DayOptions { get; } = new();

    [ObservableProperty]
    private OptionItem? _selectedDay;
    [ObservableProperty]
    private string? _dayError;
    [ObservableProperty]
    private bool _isLoading = true;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    private string? _notice;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(DiscardCommand))]
    private bool _isBusy;

    public CourseBuilderViewModel(CourseService service, ILocalizer loc, IConfirmService confirm,
        int courseId, Action<object?> showDialog)
        : base(loc)
    {
        _service = service;
        _confirm = confirm;
        _showDialog = showDialog;
        CourseId = courseId;
    }

    public int CourseId { get; }
    public bool IsDraft => _service.IsV2;
    public CourseTree Saved => _saved;
    public CourseTree Draft => _draft;
    public bool HasError => !string.IsNullOrEmpty(Error);
    public bool HasNotice => !string.IsNullOrEmpty(Notice);
    public bool IsEmpty => !IsLoading && Days.Count == 0;
    /// <summary>
    /// Always false outside draft mode, so SaveCommand and DiscardCommand can never run there.
    /// </summary>
    public bool HasChanges => IsDraft && !CourseTreeOps.Same(_saved, _draft);
    public string SaveStatusText => HasChanges ? Loc["Tr_builder_unsaved"] : Loc["Tr_builder_allSaved"];

    public string StatsText
    {
        get
        {
            // For example, 2 days, 5 muscles and 12 exercises give three pluralized phrases joined
            // by " · ".
            var stats = CourseTreeOps.Stats(_draft);
            return $"{TrainingText.Plural(Loc, "Tr_builder_daysCount", stats.Days)} · "
                 + $"{TrainingText.Plural(Loc, "Tr_builder_musclesCount", stats.Muscles)} · "
                 + $"{TrainingText.Plural(Loc, "Tr_builder_trainingsCount", stats.Exercises)}";
        }
    }

    /// <summary>
    /// Called with every tree passed to SetSaved: after loading, after each write and after a save.
    /// </summary>
    public Action<CourseTree>? SavedTreeChanged { get; set; }

    /// <summary>
    /// IsEmpty depends on IsLoading as well as Days, so it must be re-raised here.
    /// </summary>
    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(IsEmpty));

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        Error = null;
        try
        {
            // The three requests run at the same time; if any of them fails, WhenAll throws and no
            // field is changed.
            var treeTask = _service.GetBuilderTreeAsync(CourseId);
            var daysTask = _service.GetLibraryAsync(LibraryKind.Days);
            var musclesTask = _service.GetLibraryAsync(LibraryKind.Muscles);
            await Task.WhenAll(treeTask, daysTask, musclesTask);
            _libDays = daysTask.Result;
            _libMuscles = musclesTask.Result;
            // Runs only after both libraries are stored, because Rebuild reads them to build the
            // options.
            SetSaved(treeTask.Result);
        }
        catch (Exception ex)
        {
            Error = TrainingErrors.Describe(ex, Loc);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Makes draft and saved the same tree, so HasChanges becomes false.
    /// </summary>
    private void SetSaved(CourseTree tree)
    {
        _saved = tree;
        _draft = tree;
        Rebuild();
        SavedTreeChanged?.Invoke(tree);
    }

    private void SetDraft(CourseTree tree)
    {
        // Drops the edit while a write, a save or a library fetch is in progress, so the tree
        // stays what the server returned.
        if (IsBusy) return;
        _draft = tree;
        Rebuild();
    }

    /// <summary>
    /// Clears and refills Days and DayOptions, so the lists are rebuilt on every change.
    /// </summary>
    private void Rebuild()
    {
        bool draft = IsDraft;
        var tree = _draft;
        Days.Clear();
        for (int di = 0; di < tree.Days.Count; di++)
        {
            var day = tree.Days[di];
            var muscles = new List<BuilderMuscleViewModel>();
            for (int mi = 0; mi < day.Muscles.Count; mi++)
            {
                var muscle = day.Muscles[mi];
                // Each child gets its index and its sibling count, for example index 0 of 3,
                // together with the draft flag and closures bound to its own records.
                var exercises = muscle.Exercises.Select((ex, ei) => new BuilderExerciseViewModel(
                    ex, ei, muscle.Exercises.Count, draft, Loc,
                    () => EditExercise(day, muscle, ex),
                    () => RemoveExerciseAsync(day, muscle, ex),
                    dir => MoveExercise(day, muscle, ex, dir))).ToList();
                muscles.Add(new BuilderMuscleViewModel(muscle, mi, day.Muscles.Count, draft, Loc, exercises,
                    () => AddExerciseAsync(day, muscle),
                    () => RemoveMuscleAsync(day, muscle),
                    dir => SetDraft(CourseTreeOps.MoveMuscle(_draft, day.Key, muscle.Key, dir))));
            }

            // For example, if the library has chest, back and legs and this day already has chest,
            // the muscle options are back and legs.
            var used = day.Muscles.Select(m => m.Muscle.Id).ToHashSet();
            var options = _libMuscles.Where(x => !used.Contains(x.Id)).Select(OptionItem.From);
            Days.Add(new BuilderDayViewModel(day, di, tree.Days.Count, draft, Loc, muscles, options,
                AddMuscleAsync, () => RemoveDayAsync(day),
                dir => SetDraft(CourseTreeOps.MoveDay(_draft, day.Key, dir))));
        }

        // Days already in the course are left out of DayOptions in the same way.
        var inCourse = tree.Days.Select(d => d.Day.Id).ToHashSet();
        DayOptions.Clear();
        foreach (var option in _libDays.Where(x => !inCourse.Contains(x.Id)).Select(OptionItem.From))
            DayOptions.Add(option);
        // Cleared because the selected option may no longer be in the refilled list.
        SelectedDay = null;

        // The computed properties all depend on _draft, so change events are raised for them by
        // hand.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(SaveStatusText));
        OnPropertyChanged(nameof(StatsText));
        SaveCommand.NotifyCanExecuteChanged();
        DiscardCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Server writes: one request at a time, then the saved tree
    /// is re-read and the draft reset to it.
    /// </summary>
    private async Task WriteAsync(Func<Task> write)
    {
        // Only one write runs at a time; a second call made during a write is ignored.
        if (IsBusy) return;
        IsBusy = true;
        Error = null;
        Notice = null;
        try
        {
            // A failed write is recorded but does not stop the re-read below, so the view shows
            // the server's real state.
            await write();
        }
        catch (Exception ex)
        {
            Error = TrainingErrors.Describe(ex, Loc);
        }

        try
        {
            SetSaved(await _service.GetBuilderTreeAsync(CourseId));
        }
        catch (Exception ex)
        {
            // The ??= keeps the write's error when the re-read also fails.
            Error ??= TrainingErrors.Describe(ex, Loc);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Asks for confirmation only in immediate mode; removals in draft mode are not confirmed,
    /// because Discard can undo them.
    /// </summary>
    private bool ConfirmRemove(string name) => _confirm.Confirm(
        Loc["Tr_Common_deleteTitle"], Loc.Format("Tr_Common_deleteMessage", name),
        Loc["Tr_Common_delete"], Loc["Tr_Common_cancel"], destructive: true);

    [RelayCommand]
    public async Task AddDayAsync()
    {
        // With nothing selected, an error is shown under the day picker and nothing else happens.
        if (SelectedDay is not { } day) { DayError = Loc["Tr_errors_pickOne"]; return; }
        DayError = null;
        if (IsDraft)
            SetDraft(CourseTreeOps.AddDay(_draft, new TreeRef(day.Id, day.Label)));
        else
            await WriteAsync(() => _service.AddDayAsync(CourseId, day.Id));
    }

    public async Task RemoveDayAsync(TreeDay day)
    {
        // In draft mode the removal is local only and is not confirmed; otherwise a day with no Id
        // is skipped.
        if (IsDraft) { SetDraft(CourseTreeOps.RemoveDay(_draft, day.Key)); return; }
        if (IsBusy || day.Id is not { } id || !ConfirmRemove(day.Day.Name ?? "")) return;
        await WriteAsync(() => _service.RemoveDayAsync(id));
    }

    public async Task AddMuscleAsync(BuilderDayViewModel day)
    {
        // The same pick-one check as AddDayAsync, but the error is stored on the day's own view
        // model.
        if (day.SelectedMuscle is not { } muscle) { day.MuscleError = Loc["Tr_errors_pickOne"]; return; }
        day.MuscleError = null;
        // In immediate mode a day with no Id is skipped.
        if (IsDraft)
            SetDraft(CourseTreeOps.AddMuscle(_draft, day.Day.Key, new TreeRef(muscle.Id, muscle.Label)));
        else if (day.Day.Id is { } courseDayId)
            await WriteAsync(() => _service.AddMuscleAsync(courseDayId, muscle.Id));
    }

    public async Task RemoveMuscleAsync(TreeDay day, TreeMuscle muscle)
    {
        if (IsDraft) { SetDraft(CourseTreeOps.RemoveMuscle(_draft, day.Key, muscle.Key)); return; }
        if (IsBusy || muscle.Id is not { } id || !ConfirmRemove(muscle.Muscle.Name ?? "")) return;
        await WriteAsync(() => _service.RemoveMuscleAsync(id));
    }

    public async Task AddExerciseAsync(TreeDay day, TreeMuscle muscle)
    {
        string name = muscle.Muscle.Name ?? "";
        if (IsDraft)
        {
            // Existing training Ids are passed to the picker so that it can tell which exercises
            // the muscle already has.
            var picker = new ExercisePickerViewModel(_service, Loc, name,
                muscle.Exercises.Select(e => e.Training.Id), _libMuscles)
            {
                Cancelled = () => _showDialog(null),
                Picked = (trainings, scheme) =>
                {
                    // Every picked training is added to the tree with the same scheme before one
                    // SetDraft call, so Rebuild runs only once.
                    var tree = _draft;
                    foreach (var t in trainings)
                        tree = CourseTreeOps.AddExercise(tree, day.Key, muscle.Key, t, scheme);
                    _showDialog(null);
                    SetDraft(tree);
                }
            };
            _showDialog(picker);
            return;
        }
        // Immediate mode needs the muscle's Id to attach the exercise.
        if (IsBusy || muscle.Id is not { } dayMuscleId) return;
        // Set during the library fetch so that edits and writes wait. It is cleared in finally
        // once the dialog is shown, so the open dialog does not block other actions.
        IsBusy = true;
        try
        {
            var trainings = _service.GetLibraryAsync(LibraryKind.Trainings);
            var pushes = _service.GetLibraryAsync(LibraryKind.Pushes);
            await Task.WhenAll(trainings, pushes);
            // The dialog is given the service, so it does the add itself.
            var dialog = new AddExerciseViewModel(_service, Loc, dayMuscleId, name, trainings.Result, pushes.Result)
            {
                Cancelled = () => _showDialog(null),
                Added = () => { _showDialog(null); _ = WriteAsync(() => Task.CompletedTask); }
            };
            _showDialog(dialog);
        }
        catch (Exception ex)
        {
            Error = TrainingErrors.Describe(ex, Loc);
        }
        finally
        {
            // Runs whether or not the fetch failed.
            IsBusy = false;
        }
    }

    public void EditExercise(TreeDay day, TreeMuscle muscle, TreeExercise ex)
    {
        // Editing a scheme exists only in draft mode.
        if (!IsDraft) return;
        var dialog = new ExerciseEditorViewModel(Loc, ex.Training.Name ?? "", ex.Scheme)
        {
            Cancelled = () => _showDialog(null),
            Applied = scheme =>
            {
                _showDialog(null);
                // The dialog is closed before the tree is replaced.
                SetDraft(CourseTreeOps.UpdateExercise(_draft, day.Key, muscle.Key, ex.Key, scheme));
            }
        };
        _showDialog(dialog);
    }

    public async Task RemoveExerciseAsync(TreeDay day, TreeMuscle muscle, TreeExercise ex)
    {
        // As for days and muscles, a draft removal is local and not confirmed, while in immediate
        // mode an exercise with no Id is skipped.
        if (IsDraft) { SetDraft(CourseTreeOps.RemoveExercise(_draft, day.Key, muscle.Key, ex.Key)); return; }
        if (IsBusy || ex.Id is not { } id || !ConfirmRemove(ex.Training.Name ?? "")) return;
        await WriteAsync(() => _service.RemoveExerciseAsync(id));
    }

    /// <summary>
    /// A move changes only the tree order, through SetDraft, and sends no request on its own.
    /// </summary>
    public void MoveExercise(TreeDay day, TreeMuscle muscle, TreeExercise ex, int dir) =>
        SetDraft(CourseTreeOps.MoveExercise(_draft, day.Key, muscle.Key, ex.Key, dir));

    // ---------- batch commit / discard ----------

    private bool CanSaveOrDiscard() => HasChanges && !IsBusy;

    /// <summary>
    /// The command is enabled only when the draft differs from the saved tree and nothing is busy.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveOrDiscard))]
    public async Task SaveAsync()
    {
        IsBusy = true;
        Error = null;
        try
        {
            // The tree returned by the server becomes the new saved tree and draft, so any changes
            // the server makes to it are kept.
            var after = await _service.SaveTreeAsync(CourseId, _draft);
            SetSaved(after);
            Notice = Loc["Tr_builder_saved"];
        }
        catch (Exception ex)
        {
            Error = TrainingErrors.Describe(ex, Loc);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns the draft to the saved tree. Like any SetDraft call, it is ignored while busy.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveOrDiscard))]
    public void Discard() => SetDraft(_saved);

    /// <summary>
    /// The child view models take Loc when they are created, so they are rebuilt to pick up the new
    /// language.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        Rebuild();
        OnPropertyChanged(nameof(SaveStatusText));
        OnPropertyChanged(nameof(StatsText));
    }
}
