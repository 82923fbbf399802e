/*
 * Immutable records that describe a course as a tree, where days hold muscle groups and muscle
 * groups hold exercises. Each exercise pairs a training with its set and rep scheme.
 */
namespace ElmeRo.Core.Training;

public sealed record TreeRef(int Id, string Name);

public sealed record TreeTraining(int Id, string Name, string? ImageUrl = null, string? VideoUrl = null);

/// <summary>
/// Reps is a string so that it can hold a range such as "10-12" as well as a single count.
/// </summary>
public sealed record ExerciseScheme(
    int? Sets = null,
    string? Reps = null,
    int? RestSeconds = null,
    decimal? WeightKg = null,
    string? Tempo = null,
    string? Notes = null)
{
    public static ExerciseScheme Empty { get; } = new();

    /// <summary>
    /// A preset of 4 sets of 10-12 reps with 90 seconds rest, leaving weight, tempo and notes
    /// unset.
    /// </summary>
    public static ExerciseScheme Starting { get; } = new(
        Sets: 4,
        Reps: "10-12",
        RestSeconds: 90,
        WeightKg: null,
        Tempo: null,
        Notes: null);
}

public sealed record TreeExercise(
    int? Id,
    string? Key,
    TreeTraining Training,
    ExerciseScheme Scheme,
    PushRef? Push);

public sealed record TreeMuscle(
    int? Id,
    string? Key,
    TreeRef Muscle,
    IReadOnlyList<TreeExercise> Exercises);

public sealed record TreeDay(
    int? Id,
    string? Key,
    TreeRef Day,
    IReadOnlyList<TreeMuscle> Muscles);

public sealed record CourseTree(IReadOnlyList<TreeDay> Days)
{
    /// <summary>
    /// A course with zero days.
    /// </summary>
    public static CourseTree Empty { get; } = new(Array.Empty<TreeDay>());
}
