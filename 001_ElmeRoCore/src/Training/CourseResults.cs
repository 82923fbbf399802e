using ElmeRo.Core.Localization;

namespace ElmeRo.Core.Training;

/// <summary>
/// The outcome of assigning a course to players: the courses created per player and the players
/// skipped with their reason ("has_course", "duplicate", "same_player", "partial", "failed").
/// </summary>
public sealed class AssignResult
{
    public List<AssignCreated> Created { get; set; } = new();
    public List<AssignSkipped> Skipped { get; set; } = new();
}

public sealed class AssignCreated
{
    public int PlayerId { get; set; }
    public int CourseId { get; set; }
}

public sealed class AssignSkipped
{
    public int PlayerId { get; set; }
    public string? Reason { get; set; }
}

/// <summary>
/// The outcome of a copy: the new course, how many exercises were left out (legacy copies skip
/// those without a push), and whether the copy stopped part-way.
/// </summary>
public sealed record CopyResult(int CourseId, int Skipped, bool Partial)
{
    /// <summary>The result line shown on the new course.</summary>
    public string Message(ILocalizer loc) =>
        Partial ? loc["Tr_copy_partial"]
        : Skipped > 0 ? loc.Format("Tr_copy_doneSkipped", Skipped)
        : loc["Tr_copy_done"];
}
