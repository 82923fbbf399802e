using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.ViewModels.Training;

/// <summary>
/// Group view-model for one of a day's muscles: the muscle name, "N Trainings", its exercise
/// rows, and add / remove / move commands with their accessibility labels.
/// </summary>
public sealed class BuilderMuscleViewModel
{
    public BuilderMuscleViewModel(
        TreeMuscle m,
        int index,
        int count,
        bool draft,
        ILocalizer loc,
        IReadOnlyList<BuilderExerciseViewModel> exercises,
        Action addExercise,
        Action remove,
        Action<int> move)
    {
        Muscle = m;
        // Same "#id" fallback as the exercise row, so a muscle without a name still gets readable
        // labels.
        Name = m.Muscle.Name ?? "#" + m.Muscle.Id.ToString(CultureInfo.InvariantCulture);
        Exercises = exercises;
        // The count comes from the rows passed in, not from the muscle model, so it matches
        // exactly what the list shows.
        CountText = TrainingText.Plural(loc, "Tr_builder_trainingsCount", exercises.Count);

        CanMove = draft;
        // The first muscle cannot move up and the last cannot move down; with count 1 both are
        // false even in a draft.
        CanMoveUp = draft && index > 0;
        CanMoveDown = draft && index < count - 1;

        // "Add training to <muscle>".
        AddLabel = loc.Format("Tr_builder_addTrainingTo", Name);
        RemoveLabel = loc["Tr_builder_removeMuscle"] + " " + Name;
        MoveUpLabel = loc["Tr_builder_moveUp"] + " " + Name;
        MoveDownLabel = loc["Tr_builder_moveDown"] + " " + Name;

        // Adding and removing have no draft check here, so the callbacks decide whether the change
        // is allowed.
        AddExerciseCommand = new RelayCommand(addExercise);
        RemoveCommand = new RelayCommand(remove);
        MoveUpCommand = new RelayCommand(() => move(-1), () => CanMoveUp);
        MoveDownCommand = new RelayCommand(() => move(1), () => CanMoveDown);
    }

    public TreeMuscle Muscle { get; }

    public string Name { get; }

    /// <summary>"N Trainings".</summary>
    public string CountText { get; }

    /// <summary>The muscle's exercise rows (may be empty).</summary>
    public IReadOnlyList<BuilderExerciseViewModel> Exercises { get; }

    /// <summary>
    /// Computed from the fixed list, so it never changes for this instance and raises no change
    /// notification.
    /// </summary>
    public bool IsEmpty => Exercises.Count == 0;

    public bool CanMove { get; }
    public bool CanMoveUp { get; }
    public bool CanMoveDown { get; }

    /// <summary>a11y label of the add-training icon-button (includes the muscle name).</summary>
    public string AddLabel { get; }

    /// <summary>a11y label of the remove icon-button (includes the muscle name).</summary>
    public string RemoveLabel { get; }

    public string MoveUpLabel { get; }
    public string MoveDownLabel { get; }

    public IRelayCommand AddExerciseCommand { get; }
    public IRelayCommand RemoveCommand { get; }
    public IRelayCommand MoveUpCommand { get; }
    public IRelayCommand MoveDownCommand { get; }
}
