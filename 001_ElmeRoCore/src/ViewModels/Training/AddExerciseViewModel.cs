using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.ViewModels.Training;

/// <summary>
/// Picks one exercise from the `trainings` catalog and saves it with its scheme, against a muscle
/// of the day.
/// </summary>
public sealed partial class AddExerciseViewModel : ViewModelBase
{
    private readonly CourseService _service;
    private readonly IReadOnlyList<LibraryItem> _trainings;
    private readonly IReadOnlyList<LibraryItem> _pushes;

    public AddExerciseViewModel(
        CourseService service, ILocalizer loc, int dayMuscleId, string muscleName,
        IReadOnlyList<LibraryItem> trainings, IReadOnlyList<LibraryItem> pushes) : base(loc)
    {
        _service = service;
        DayMuscleId = dayMuscleId;
        _trainings = trainings;
        _pushes = pushes;

        Header = loc.Format("Tr_builder_addTrainingTo", muscleName);

        // The schemes this muscle's other exercises used, each once — the cheap way to copy
        // a scheme instead of re-entering it.
        foreach (var used in pushes.Select(p => p.Numbers?.Trim()).Where(n => !string.IsNullOrEmpty(n)).Distinct())
        {
            // The `!` is safe because the filter above drops null and empty entries. Trimming
            // before `Distinct` collapses " 3x10" and "3x10" into one suggestion, but the ordinal
            // comparison keeps "3x10" and "3X10" apart.
            Suggestions.Add(used!);
        }

        // The list is filled once here, because `OnSearchChanged` only fires when `Search`
        // changes.
        Filter();
    }

    public int DayMuscleId { get; }

    public string Header { get; }
    public ObservableCollection<OptionItem> Trainings { get; } = new();
    public ObservableCollection<string> Suggestions { get; } = new();
    public bool HasError => !string.IsNullOrEmpty(Error);
    public bool IsEmpty => Trainings.Count == 0;

    /// <summary>Set by the view. Fired on a successful add.</summary>
    public Action? Added { get; set; }

    /// <summary>Set by the view. Fired on Cancel.</summary>
    public Action? Cancelled { get; set; }

    [ObservableProperty]
    private string _search = "";

    [ObservableProperty]
    private OptionItem? _selectedTraining;

    [ObservableProperty]
    private string _numbers = "";

    [ObservableProperty]
    private string? _trainingError;

    [ObservableProperty]
    private string? _numbersError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private bool _isSaving;

    /// <summary>Search reruns against the catalog already on view — no request is made.</summary>
    partial void OnSearchChanged(string value) => Filter();

    [RelayCommand]
    private void UseSuggestion(string? numbers)
    {
        if (!string.IsNullOrEmpty(numbers))
        {
            Numbers = numbers;
        }
    }

    private bool CanSubmit() => !IsSaving;

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    public async Task SubmitAsync()
    {
        // Both fields are enforced before anything is sent: a row with no scheme tells the coach nothing.
        TrainingError = SelectedTraining is null ? Loc["Tr_errors_trainingRequired"] : null;
        // A whitespace-only scheme counts as missing. Both errors are set before returning, so the
        // coach sees every problem at once.
        NumbersError = string.IsNullOrWhiteSpace(Numbers) ? Loc["Tr_errors_setsRequired"] : null;

        if (TrainingError is not null || NumbersError is not null)
        {
            return;
        }

        IsSaving = true;
        Error = null;
        try
        {
            // After the whitespace check above, the trimmed scheme is never empty.
            await _service.AddExerciseAsync(DayMuscleId, SelectedTraining!.Id, Numbers.Trim(), _pushes);
            Added?.Invoke();
        }
        catch (Exception ex)
        {
            Error = TrainingErrors.Describe(ex, Loc);
        }
        finally
        {
            // Runs on failure too, so `SubmitCommand` becomes executable again and the coach can
            // retry after an error.
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();

    private void Filter()
    {
        var q = Search.Trim();
        // Captured before the list is rebuilt. The rebuilt items are new `OptionItem` instances,
        // so the pick is matched again by `Id`, not by reference.
        var keep = SelectedTraining;

        Trainings.Clear();
        foreach (var t in _trainings.Where(t => q.Length == 0 || (t.Name ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)))
        {
            Trainings.Add(OptionItem.From(t));
        }

        // Keep the pick across a narrower search when it is still there to keep.
        SelectedTraining = keep is null ? null : Trainings.FirstOrDefault(t => t.Id == keep.Id);
        // `IsEmpty` is computed from `Trainings` and raises no change of its own, so it is
        // announced after every rebuild.
        OnPropertyChanged(nameof(IsEmpty));
    }
}
