namespace ElmeRo.Core.Training;

/// <summary>
/// The v2 nested tree (<c>admin/v1/courses/{id}/tree</c>): days → muscles → exercises, each
/// with its row id and position.
/// </summary>
public sealed class V2Tree
{
    public List<V2Day> Days { get; set; } = new();
}

public sealed class V2Day
{
    public int Id { get; set; }
    public IdName Day { get; set; } = new();
    public int? Position { get; set; }
    public List<V2Muscle> Muscles { get; set; } = new();
}

public sealed class V2Muscle
{
    public int Id { get; set; }
    public IdName Muscle { get; set; } = new();
    public int? Position { get; set; }
    public List<V2Exercise> Exercises { get; set; } = new();
}

/// <summary>One exercise row with its own scheme; the push is the legacy recipe, when any.</summary>
public sealed class V2Exercise
{
    public int Id { get; set; }
    public LibraryItem? Training { get; set; }
    public int? Position { get; set; }
    public int? Sets { get; set; }
    public string? Reps { get; set; }
    public int? RestSeconds { get; set; }
    public decimal? WeightKg { get; set; }
    public string? Tempo { get; set; }
    public string? Notes { get; set; }
    public PushRef? Push { get; set; }
}

/// <summary>
/// The body of the v2 tree save (<c>PUT admin/v1/courses/{id}/tree</c>). Rows without an id are
/// new; the id is then left out of the JSON.
/// </summary>
public sealed class TreePayload
{
    public List<TreePayloadDay> Days { get; set; } = new();
}

public sealed class TreePayloadDay
{
    public int? Id { get; set; }
    public int DayId { get; set; }
    public int Position { get; set; }
    public List<TreePayloadMuscle> Muscles { get; set; } = new();
}

public sealed class TreePayloadMuscle
{
    public int? Id { get; set; }
    public int MuscleId { get; set; }
    public int Position { get; set; }
    public List<TreePayloadExercise> Exercises { get; set; } = new();
}

public sealed class TreePayloadExercise
{
    public int? Id { get; set; }
    public int TrainingId { get; set; }
    public int Position { get; set; }
    public int? Sets { get; set; }
    public string? Reps { get; set; }
    public int? RestSeconds { get; set; }
    public decimal? WeightKg { get; set; }
    public string? Tempo { get; set; }
    public string? Notes { get; set; }
}
