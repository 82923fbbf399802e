namespace ElmeRo.Core.Training;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>The training calls, for both API flavors.</summary>
public interface ITrainingApi
{
    /// <summary>One page of the gym's courses and templates.</summary>
    Task<TrainingPage<Course>> GetMyGymCoursesAsync(int page, int take, string title, CancellationToken ct = default);

    /// <summary>One course.</summary>
    Task<Course> GetCourseAsync(int id, string include = null, CancellationToken ct = default);

    /// <summary>Creates a course header or a template; returns its id.</summary>
    Task<int> CreateCourseAsync(LegacyCourseBody body, CancellationToken ct = default);

    /// <summary>Edits a header (title, flags) without touching its tree.</summary>
    Task UpdateCourseAsync(int id, LegacyCourseBody body, CancellationToken ct = default);

    /// <summary>The whole tree below one course.</summary>
    Task<FullCourse> GetFullCourseAsync(int id, CancellationToken ct = default);

    /// <summary>The muscles scheduled on one course day.</summary>
    Task<TrainingPage<DayMuscleLink>> GetDayMusclesPageAsync(int courseDayId, int page, CancellationToken ct = default);

    /// <summary>Adds a day to a course; returns the new row's id.</summary>
    Task<int> AddCourseDayAsync(int courseId, int dayId, CancellationToken ct = default);

    /// <summary>Removes a day from its course.</summary>
    Task DeleteCourseDayAsync(int courseDayId, CancellationToken ct = default);

    /// <summary>Adds a muscle to one day of a course.</summary>
    Task<int> AddDayMuscleAsync(int courseDayId, int muscleId, CancellationToken ct = default);

    /// <summary>Removes a muscle from its day.</summary>
    Task DeleteDayMuscleAsync(int id, CancellationToken ct = default);

    /// <summary>Whether a muscle row still exists.</summary>
    Task<bool> DayMuscleExistsAsync(int id, CancellationToken ct = default);

    /// <summary>Attaches an exercise and a push to one course muscle.</summary>
    Task<int> AddMuscleTrainingAsync(int dayMuscleId, int trainingId, int pushId, CancellationToken ct = default);

    /// <summary>Removes an exercise from its muscle.</summary>
    Task DeleteMuscleTrainingAsync(int id, CancellationToken ct = default);

    /// <summary>Whether an exercise row still exists.</summary>
    Task<bool> MuscleTrainingExistsAsync(int id, CancellationToken ct = default);

    /// <summary>Creates a push recipe from its serialised numbers; returns its id.</summary>
    Task<int> CreatePushAsync(string numbers, CancellationToken ct = default);

    /// <summary>The whole library for one picker tab.</summary>
    Task<IReadOnlyList<LibraryItem>> GetLibraryLegacyAsync(LibraryKind kind, string search, CancellationToken ct = default);

    /// <summary>Members matching a name or phone fragment, for the assign step.</summary>
    Task<IReadOnlyList<MiniUser>> SearchPlayersLegacyAsync(string search, CancellationToken ct = default);

    /// <summary>A filtered page of the gym's courses and templates.</summary>
    Task<TrainingPage<Course>> GetCoursesV2Async(V2CourseQuery query, CancellationToken ct = default);

    /// <summary>One course by id, for opening and editing.</summary>
    Task<Course> GetCourseV2Async(int id, CancellationToken ct = default);

    /// <summary>Creates a header or a template; returns its id.</summary>
    Task<int> CreateCourseV2Async(V2CourseBody body, CancellationToken ct = default);

    /// <summary>Edits a header without touching its tree.</summary>
    Task UpdateCourseV2Async(int id, V2CourseBody body, CancellationToken ct = default);

    /// <summary>Deletes a course.</summary>
    Task DeleteCourseV2Async(int id, CancellationToken ct = default);

    /// <summary>The whole tree below one course.</summary>
    Task<V2Tree> GetTreeV2Async(int id, CancellationToken ct = default);

    /// <summary>Replaces the tree from an in-memory payload.</summary>
    Task<V2Tree> SaveTreeV2Async(int id, TreePayload payload, CancellationToken ct = default);

    /// <summary>Copies a course; returns the new id.</summary>
    Task<int> CopyCourseV2Async(int id, string title, bool asTemplate, int? playerId, CancellationToken ct = default);

    /// <summary>Assigns a course to any number of members in one call.</summary>
    Task<AssignResult> AssignCourseV2Async(int id, IReadOnlyList<int> playerIds, bool notify, string startsOn, string endsOn, CancellationToken ct = default);

    /// <summary>Archives a course, or brings it back.</summary>
    Task SetArchivedV2Async(int id, bool archived, CancellationToken ct = default);

    /// <summary>How many members hold no course.</summary>
    Task<int> CountPlayersWithoutCourseV2Async(CancellationToken ct = default);

    /// <summary>The printable PDF of a course in the given language.</summary>
    Task<byte[]> GetCoursePdfV2Async(int id, string lang, CancellationToken ct = default);

    /// <summary>One of the picker tabs, filtered server-side.</summary>
    Task<IReadOnlyList<LibraryItem>> GetLibraryV2Async(LibraryKind kind, string search, int? muscleId = null, CancellationToken ct = default);

    /// <summary>Members matching a name or phone fragment, for the assign step.</summary>
    Task<IReadOnlyList<MiniUser>> SearchPlayersV2Async(string search, CancellationToken ct = default);
}
