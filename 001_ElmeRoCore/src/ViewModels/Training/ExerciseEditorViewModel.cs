using System;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.ViewModels.Training;

/// <summary>
/// The exercise scheme editor. It edits an exercise's scheme in place, so there is no library item behind it.
///
/// I/O and navigation-free by design. <see cref="Apply"/> and <see cref="Cancel"/> only invoke
/// <see cref="Applied"/> / <see cref="Cancelled"/>; the hosting screen closes the sheet and applies the scheme.
/// </summary>
public sealed partial class ExerciseEditorViewModel : ViewModelBase
{
    public ExerciseEditorViewModel(ILocalizer loc, string exerciseName, ExerciseScheme scheme) : base(loc)
    {
        // The exercise name is formatted into the localized header once; a later rename does not
        // change it.
        Header = loc.Format("Tr_builder_editExercise", exerciseName);
        Scheme = new SchemeFieldsViewModel(loc, scheme);
    }

    /// <summary>"Edit exercise — {name}".</summary>
    public string Header { get; }

    public SchemeFieldsViewModel Scheme { get; }

    /// <summary>Invoked with the validated scheme when the user applies a valid edit.</summary>
    public Action<ExerciseScheme>? Applied { get; set; }

    /// <summary>Invoked when the user backs out without applying.</summary>
    public Action? Cancelled { get; set; }

    /// <summary>Apply, if valid (inline errors show otherwise, and the sheet stays open).</summary>
    [RelayCommand]
    public void Apply()
    {
        // Validate returns null while any field is invalid and has already set the inline errors,
        // so nothing more is done here.
        ExerciseScheme? scheme = Scheme.Validate();
        if (scheme is not null) Applied?.Invoke(scheme);
    }

    /// <summary>
    /// Cancel applies nothing, so edits in Scheme are dropped unless the host reads them.
    /// </summary>
    [RelayCommand]
    void Cancel() => Cancelled?.Invoke();
}
