using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.ViewModels.Training;

/// <summary>
/// Row view-model for one exercise of a day's muscle: the training's name, image URL, the
/// schedule badges (via <see cref="PreviewViewModel.BadgesOf"/>) and notes, with edit / remove /
/// move commands and their accessibility labels.
/// </summary>
public sealed class BuilderExerciseViewModel
{
    public BuilderExerciseViewModel(
        TreeExercise ex,
        int index,
        int count,
        bool draft,
        ILocalizer loc,
        Action edit,
        Action remove,
        Action<int> move)
    {
        Exercise = ex;
        // Falls back to "#" plus the invariant-formatted id when the training has no name, e.g. id
        // 42 gives "#42", so the labels below never contain an empty name.
        Name = ex.Training.Name ?? "#" + ex.Training.Id.ToString(CultureInfo.InvariantCulture);
        ImageUrl = ex.Training.ImageUrl;
        Badges = PreviewViewModel.BadgesOf(ex, loc);
        Notes = TrainingText.Optional(ex.Scheme.Notes);

        CanEdit = draft;
        CanMove = draft;
        // Up and down are only allowed inside a draft and only away from the ends: with count 3,
        // index 0 can only move down and index 2 only up.
        CanMoveUp = draft && index > 0;
        CanMoveDown = draft && index < count - 1;

        // All labels are built once here with the current language; a language change needs new
        // row instances to refresh them.
        EditLabel = loc.Format("Tr_builder_editExercise", Name);
        RemoveLabel = loc["Tr_builder_removeTraining"] + " " + Name;
        MoveUpLabel = loc["Tr_builder_moveUp"] + " " + Name;
        MoveDownLabel = loc["Tr_builder_moveDown"] + " " + Name;

        // The edit command checks CanEdit, but the remove command has no guard and stays
        // executable even outside a draft.
        EditCommand = new RelayCommand(edit, () => CanEdit);
        RemoveCommand = new RelayCommand(remove);
        // The move callback gets a relative offset, -1 for up and +1 for down, not a target index.
        MoveUpCommand = new RelayCommand(() => move(-1), () => CanMoveUp);
        MoveDownCommand = new RelayCommand(() => move(1), () => CanMoveDown);
    }

    public TreeExercise Exercise { get; }

    /// <summary>The training's name.</summary>
    public string Name { get; }

    /// <summary>Remote image URL of the training, or <c>null</c>.</summary>
    public string? ImageUrl { get; }

    /// <summary>The schedule badges, built by <see cref="PreviewViewModel.BadgesOf"/>.</summary>
    public IReadOnlyList<string> Badges { get; }

    /// <summary>The Scheme's notes, or <c>null</c> when empty.</summary>
    public string? Notes { get; }

    public bool CanEdit { get; }
    public bool CanMove { get; }
    public bool CanMoveUp { get; }
    public bool CanMoveDown { get; }

    /// <summary>a11y label of the edit icon-button (includes the exercise name).</summary>
    public string EditLabel { get; }

    /// <summary>a11y label of the remove icon-button (includes the exercise name).</summary>
    public string RemoveLabel { get; }

    public string MoveUpLabel { get; }
    public string MoveDownLabel { get; }

    public IRelayCommand EditCommand { get; }
    public IRelayCommand RemoveCommand { get; }
    public IRelayCommand MoveUpCommand { get; }
    public IRelayCommand MoveDownCommand { get; }
}
