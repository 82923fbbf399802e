namespace ElmeRo.Core.Training;

/// <summary>Which reference library the picker reads.</summary>
public enum LibraryKind
{
    /// <summary>Workout days.</summary>
    Days,

    /// <summary>Muscles.</summary>
    Muscles,

    /// <summary>Exercises.</summary>
    Trainings,

    /// <summary>Saved push recipes.</summary>
    Pushes,
}
