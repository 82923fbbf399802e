using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.ViewModels.Training;

/// <summary>One exercise row in the picker, carrying its own pick state.</summary>
public sealed partial class PickableExercise : ObservableObject
{
    public PickableExercise(LibraryItem item) => Item = item;

    public LibraryItem Item { get; }
    public string Name => OptionItem.NameOf(Item);
    public string? ImageUrl => Item.ImageUrl;
    public string? Equipment => Item.Equipment;

    [ObservableProperty]
    private bool _isPicked;
}

/// <summary>
/// Multi-picks exercises from the `trainings` catalog and applies one shared scheme to all of them,
/// against a muscle of the day. Each search or filter change reloads the catalog from the service.
/// </summary>
public sealed partial class ExercisePickerViewModel : ViewModelBase
{
    private readonly CourseService _service;
    private readonly HashSet<int> _exclude;
    private readonly Dictionary<int, PickableExercise> _picked = new();
    private CancellationTokenSource? _cts;

    public ExercisePickerViewModel(
        CourseService service, ILocalizer loc, string muscleName, IEnumerable<int> exclude,
        IReadOnlyList<LibraryItem> muscles) : base(loc)
    {
        _service = service;
        // Copied into a set, so later changes to the caller's sequence do not affect which
        // exercises are hidden.
        _exclude = [..exclude];
        Header = loc.Format("Tr_builder_addTrainingTo", muscleName);

        // The muscle filter feeds back into the same search. Its head entry, Id 0, means no filter.
        MuscleFilters.Add(new OptionItem(0, loc["Tr_builder_allMuscles"], null, null));
        foreach (var m in muscles)
        {
            MuscleFilters.Add(OptionItem.From(m));
        }
        // Set through the backing field so `OnMuscleFilterChanged` does not fire. The constructor
        // then starts exactly one load itself.
        _muscleFilter = MuscleFilters[0];

        Scheme = new SchemeFieldsViewModel(loc, ExerciseScheme.Starting);
        // Not awaited. `LoadAsync` turns its own failures into `Error`.
        _ = LoadAsync();
    }

    public string Header { get; }
    public SchemeFieldsViewModel Scheme { get; }
    public ObservableCollection<OptionItem> MuscleFilters { get; } = new();
    public ObservableCollection<PickableExercise> Results { get; } = new();
    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>True once a load has come back with nothing — so the view can say so instead of going blank.</summary>
    public bool IsEmpty => !IsLoading && Results.Count == 0;

    /// <summary>Picks kept for the template. They outlive the current results page, so a pick survives a search away and back.</summary>
    public int PickedCount => _picked.Count;
    public string PickedText => Loc.Format("Tr_builder_pickedCount", PickedCount);

    /// <summary>Set by the view. Fired with the picked exercises and their shared scheme.</summary>
    public Action<IReadOnlyList<TreeTraining>, ExerciseScheme>? Picked { get; set; }

    /// <summary>Set by the view. Fired on Cancel.</summary>
    public Action? Cancelled { get; set; }

    [ObservableProperty]
    private string _search = "";

    [ObservableProperty]
    private OptionItem? _muscleFilter;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    [ObservableProperty]
    private string? _pickError;

    /// <summary>Search and filter changes rerun against the backend; a newer load cancels the one before.</summary>
    partial void OnSearchChanged(string value)
    {
        _ = LoadAsync();
    }

    partial void OnMuscleFilterChanged(OptionItem? value)
    {
        _ = LoadAsync();
    }

    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(IsEmpty));

    [RelayCommand]
    public async Task LoadAsync()
    {
        _cts?.Cancel();
        // A local copy lets this call check its own token after a newer load has replaced `_cts`.
        var cts = _cts = new CancellationTokenSource();

        IsLoading = true;
        Error = null;
        try
        {
            // The head entry (Id 0) and a null filter both map to no muscle restriction.
            var muscle = MuscleFilter is { Id: > 0 } f ? (int?)f.Id : null;
            var page = await _service.GetLibraryAsync(LibraryKind.Trainings, Search, muscle, cts.Token);

            // A newer load started during the await. Returning here keeps a stale page from
            // overwriting its results.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            Results.Clear();

            // Exercises already on the day are not offered again — adding one twice is its own mistake.
            foreach (var r in page.Where(r => !_exclude.Contains(r.Id)))
            {
                // A row already picked keeps its mark — it may have been filtered out and back.
                var row = _picked.TryGetValue(r.Id, out var kept) ? kept : new PickableExercise(r);
                // Removing before adding leaves a reused row with exactly one handler, however
                // many loads it passes through.
                row.PropertyChanged -= OnRowChanged;
                row.PropertyChanged += OnRowChanged;
                Results.Add(row);
            }
        }
        catch (OperationCanceledException)
        {
            // A newer load replaced this one.
        }
        catch (Exception ex) when (!cts.IsCancellationRequested)
        {
            Error = TrainingErrors.Describe(ex, Loc);
        }
        finally
        {
            // Only the newest load clears `IsLoading`. An older load finishing late must not hide
            // the spinner of the one still running.
            if (ReferenceEquals(cts, _cts))
            {
                IsLoading = false;
            }
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    private void OnRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not PickableExercise row || e.PropertyName != nameof(PickableExercise.IsPicked))
        {
            return;
        }

        if (row.IsPicked)
        {
            // `TryAdd` keeps the first instance stored for an Id, so a repeated notification does
            // not replace it.
            _picked.TryAdd(row.Item.Id, row);
        }
        else
        {
            _picked.Remove(row.Item.Id);
        }

        // The error clears as soon as one pick exists, without waiting for the next submit.
        if (_picked.Count > 0)
        {
            PickError = null;
        }

        OnPropertyChanged(nameof(PickedCount));
        OnPropertyChanged(nameof(PickedText));
    }

    [RelayCommand]
    public void Submit()
    {
        // At least one must be picked — an empty pick tells the builder nothing.
        PickError = _picked.Count == 0 ? Loc["Tr_errors_pickOne"] : null;

        // Validated even when the pick check has already failed, so scheme errors appear alongside
        // the pick error.
        var scheme = Scheme.Validate();
        if (PickError is not null || scheme is null)
        {
            return;
        }

        // The flat pick is every row ticked, whatever filter or search is on now.
        Picked?.Invoke(_picked.Values.Select(p => new TreeTraining(p.Item.Id, p.Item.Name, p.Item.ImageUrl, p.Item.VideoUrl)).ToList(), scheme);
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();
}
