using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.ViewModels.Training;

/// <summary>
/// Group view-model for one of the program's days: the day name and number, "N Muscles", an
/// add-muscle control (picker over the muscle options + inline error), its muscle groups, and
/// remove / move commands with their accessibility labels.
/// </summary>
public sealed partial class BuilderDayViewModel : ObservableObject
{
    public BuilderDayViewModel(
        TreeDay d,
        int index,
        int count,
        bool draft,
        ILocalizer loc,
        IReadOnlyList<BuilderMuscleViewModel> muscles,
        IEnumerable<OptionItem> muscleOptions,
        Func<BuilderDayViewModel, Task> addMuscle,
        Action remove,
        Action<int> move)
    {
        Day = d;
        Name = d.Day.Name ?? "#" + d.Day.Id.ToString(CultureInfo.InvariantCulture);
        // The number shown is the position plus one, so it changes when days are reordered even
        // though the day itself stays the same.
        Number = (index + 1).ToString(CultureInfo.InvariantCulture);
        Muscles = muscles;
        CountText = TrainingText.Plural(loc, "Tr_builder_musclesCount", muscles.Count);

        // The options are copied into this instance's own collection, so each day's picker holds
        // its own copy.
        foreach (var item in muscleOptions)
        {
            MuscleOptions.Add(item);
        }

        CanMove = draft;
        CanMoveUp = draft && index > 0;
        // For count 0 or 1 this is false on every index, since index < count - 1 can never hold.
        CanMoveDown = draft && index < count - 1;

        RemoveLabel = loc["Tr_builder_removeDay"] + " " + Name;
        MoveUpLabel = loc["Tr_builder_moveUp"] + " " + Name;
        MoveDownLabel = loc["Tr_builder_moveDown"] + " " + Name;

        // The command passes this day so the handler can read SelectedMuscle and set MuscleError;
        // AsyncRelayCommand blocks a second run while one is still in progress.
        AddMuscleCommand = new AsyncRelayCommand(() => addMuscle(this));
        RemoveCommand = new RelayCommand(remove);
        MoveUpCommand = new RelayCommand(() => move(-1), () => CanMoveUp);
        MoveDownCommand = new RelayCommand(() => move(1), () => CanMoveDown);
    }

    public TreeDay Day { get; }

    public string Name { get; }

    /// <summary>1-based day number.</summary>
    public string Number { get; }

    /// <summary>"N Muscles".</summary>
    public string CountText { get; }

    /// <summary>The day's muscle groups (may be empty).</summary>
    public IReadOnlyList<BuilderMuscleViewModel> Muscles { get; }

    /// <summary>
    /// Like CanMove and the labels, this is fixed at construction; any change to the tree is shown
    /// by building new day instances.
    /// </summary>
    public bool IsEmpty => Muscles.Count == 0;

    /// <summary>Picker source: the muscle options as <see cref="OptionItem"/>s.</summary>
    public ObservableCollection<OptionItem> MuscleOptions { get; } = [];

    /// <summary>The chosen muscle — nothing selected initially.</summary>
    [ObservableProperty]
    private OptionItem? _selectedMuscle;

    /// <summary>Inline error of the add-muscle row.</summary>
    [ObservableProperty]
    private string? _muscleError;

    public bool CanMove { get; }
    public bool CanMoveUp { get; }
    public bool CanMoveDown { get; }

    /// <summary>a11y label of the remove icon-button (includes the day name).</summary>
    public string RemoveLabel { get; }

    public string MoveUpLabel { get; }
    public string MoveDownLabel { get; }

    public IAsyncRelayCommand AddMuscleCommand { get; }
    public IRelayCommand RemoveCommand { get; }
    public IRelayCommand MoveUpCommand { get; }
    public IRelayCommand MoveDownCommand { get; }
}
