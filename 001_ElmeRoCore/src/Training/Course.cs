namespace ElmeRo.Core.Training;

/// <summary>
/// A course (a player's program or a reusable template). Legacy and v2 send the same snake_case
/// keys; the relations (player, captain, days) are only present when included.
/// </summary>
public sealed class Course
{
    public int Id { get; set; }
    public string? Title { get; set; }
    public string? Details { get; set; }
    public string? Weight { get; set; }

    /// <summary>
    /// Kept as the server's text ("30000", "30000.00"); TrainingText cleans it before reading.
    /// </summary>
    public string? Price { get; set; }

    /// <summary>The owning gym's uuid (legacy only); see CourseService.IsOtherGym.</summary>
    public string? GymId { get; set; }

    public int? CaptainId { get; set; }
    public MiniUser? Captain { get; set; }
    public int? PlayerId { get; set; }
    public MiniUser? Player { get; set; }
    public bool IsTemplate { get; set; }

    /// <summary>v2 only: "active" or "archived".</summary>
    public string? Status { get; set; }

    public bool IsArchived => Status == "archived";

    public string? StartsOn { get; set; }
    public string? EndsOn { get; set; }
    public string? Notes { get; set; }
    public int? DaysCount { get; set; }
    public int? ExercisesCount { get; set; }
    public string? CreatedAt { get; set; }

    /// <summary>Legacy <c>include=days</c>: the course-day rows, each with its library day.</summary>
    public List<CourseDayLink>? Days { get; set; }
}

/// <summary>A player or coach as the course screens show them: id, name, phone.</summary>
public sealed class MiniUser
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Phone { get; set; }
    public string? ImageUrl { get; set; }
}

/// <summary>An id + name reference (a library day or muscle).</summary>
public sealed class IdName
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

/// <summary>A bare reference, or a create reply read for its new id.</summary>
public sealed class IdOnly
{
    public int Id { get; set; }
}

/// <summary>
/// One row of the library: a day, a muscle, an exercise (<c>training</c>) or a push recipe
/// (<c>numbers</c>, e.g. "4×12"). Each kind fills only its own fields.
/// </summary>
public sealed class LibraryItem
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Numbers { get; set; }
    public int? MuscleId { get; set; }
    public string? Equipment { get; set; }
    public string? ImageUrl { get; set; }
    public string? VideoUrl { get; set; }
}

/// <summary>The push recipe an exercise row points at.</summary>
public sealed class PushRef
{
    public int Id { get; set; }
    public string? Numbers { get; set; }
}

/// <summary>Legacy course-day row (<c>course.days</c>): its id and the library day.</summary>
public sealed class CourseDayLink
{
    public int Id { get; set; }
    public IdName? Day { get; set; }
}

/// <summary>
/// Legacy day-muscle row (<c>my/day/muscles</c>): the library muscle, the course day it hangs on
/// and its exercise rows.
/// </summary>
public sealed class DayMuscleLink
{
    public int Id { get; set; }
    public IdName? Muscle { get; set; }
    public IdOnly? Day { get; set; }
    public List<MuscleTrainingLink>? Trainings { get; set; }
}

/// <summary>Legacy exercise row: the library exercise and its push.</summary>
public sealed class MuscleTrainingLink
{
    public int Id { get; set; }
    public LibraryItem? Training { get; set; }
    public PushRef? Push { get; set; }
}

/// <summary>Legacy <c>full/course/{id}</c>: the course with its days, muscles and exercises.</summary>
public sealed class FullCourse
{
    public string? Title { get; set; }
    public MiniUser? Captain { get; set; }
    public MiniUser? Player { get; set; }
    public List<FullDay>? Days { get; set; }
}

/// <summary>A library day of a full course, with its muscles.</summary>
public sealed class FullDay
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public List<FullMuscle>? Muscles { get; set; }
}

/// <summary>A library muscle of a full course day, with its exercise rows.</summary>
public sealed class FullMuscle
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public List<MuscleTrainingLink>? Trainings { get; set; }
}
