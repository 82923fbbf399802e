using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Training;

/// <summary>
///     The course flow: the tabbed listing, edit, creation, the course tree
///     (days, muscles, exercises), PDF, copy-course and assign-to-players.
///
///     One entry point serves both API flavors: the injected feature flag
///     switches between the v2 routes and the legacy ones.
/// </summary>
public sealed class CourseService
{
    public const int LegacyAssignMax = 30;
    public const int V2AssignMax = 200;

    /// <summary>The page cap on every walked listing.</summary>
    public const int MaxPages = 25;


    public CourseService(ITrainingApi api, FeatureFlags flags, ISessionContext? session = null)
    {
        Api = api;
        Flags = flags;
        Session = session;
    }

    public ITrainingApi Api { get; }
    private FeatureFlags Flags { get; }
    private ISessionContext? Session { get; }
    public bool IsV2 => Flags.IsV2;

    /// <summary>The most players one assign request takes in the current flavor.</summary>
    public int AssignMax => IsV2 ? V2AssignMax : LegacyAssignMax;

    /// <summary>
    ///     The signed-in user's gym uuid — gym.uuid first, users.gym_id as the
    ///     fallback.
    /// </summary>
    public string? CurrentGymUuid
    {
        get
        {
            var user = Session?.Current?.User;
            if (user is null) return null;
            // An empty gym uuid falls back to GymId, which may itself be null.
            return string.IsNullOrEmpty(user.Gym?.Uuid) ? user.GymId : user.Gym.Uuid;
        }
    }

    /// <summary>
    ///     On the legacy API a course whose gym_id is another gym is treated as
    ///     not found (a course without gym_id stays reachable). On v2 nothing is
    ///     gated here.
    /// </summary>
    public bool IsOtherGym(Course? course)
    {
        // A null course, or one with no gym_id, is never gated. Without a known current gym,
        // nothing is gated either.
        if (IsV2 || string.IsNullOrEmpty(course?.GymId)) return false;
        var gym = CurrentGymUuid;
        // The comparison is ordinal and case-sensitive. "ABC" and "abc" count as different gyms.
        return gym is { Length: > 0 } && course.GymId != gym;
    }

    /// <summary>
    /// Another gym's course is reported as a 404 rather than a permission error, so callers treat
    /// it exactly like a missing course.
    /// </summary>
    private static ApiException OtherGym() => new(ApiErrorKind.NotFound, 404);

    // --------------------------------------------------------------------
    // List
    // --------------------------------------------------------------------

    /// <summary>
    ///     The tabbed listing. Legacy uses the plain gym course listing; on v2
    ///     Templates are active templates, Programs active non-templates and
    ///     Archived filters by status only.
    /// </summary>
    public Task<TrainingPage<Course>> ListAsync(CourseTab tab, int page, int perPage,
        string? search, CancellationToken ct = default)
    {
        // Legacy ignores the tab, so every tab shows the same gym course listing.
        if (!IsV2) return Api.GetMyGymCoursesAsync(page, perPage, search, ct);
        var (isTemplate, status) = tab switch
        {
            CourseTab.Templates => ((bool?)true, (string?)"active"),
            CourseTab.Programs => (false, "active"),
            CourseTab.Archived => (null, "archived"),
            _ => ((bool?)null, (string?)null),
        };
        return Api.GetCoursesV2Async(new V2CourseQuery(page, perPage, search, isTemplate, status), ct);
    }

    // --------------------------------------------------------------------
    // Detail / edit
    // --------------------------------------------------------------------

    /// <summary>
    ///     The course row; legacy additionally applies the gym_id gate.
    /// </summary>
    public async Task<Course> GetAsync(int id, CancellationToken ct = default)
    {
        if (IsV2) return await Api.GetCourseV2Async(id, ct).ConfigureAwait(false);

        // The legacy read requests the player and captain relations, and it is the only detail
        // read that applies the gym gate.
        var course = await Api.GetCourseAsync(id, "player,captain", ct).ConfigureAwait(false);
        return IsOtherGym(course) ? throw OtherGym() : course;
    }

    /// <summary>Create a course with the flavor's body.</summary>
    public Task<int> CreateAsync(CourseFormValues values, CancellationToken ct = default)
        => IsV2
            ? Api.CreateCourseV2Async(values.ToV2(), ct)
            : Api.CreateCourseAsync(values.ToLegacy(), ct);

    /// <summary>Save an edited course with the flavor's body.</summary>
    public Task UpdateAsync(int id, CourseFormValues values, CancellationToken ct = default)
        => IsV2
            ? Api.UpdateCourseV2Async(id, values.ToV2(), ct)
            : Api.UpdateCourseAsync(id, values.ToLegacy(), ct);

    /// <summary>
    ///     Delete a course — v2 only; the legacy flavor throws.
    /// </summary>
    public Task DeleteAsync(int id, CancellationToken ct = default)
        => IsV2
            ? Api.DeleteCourseV2Async(id, ct)
            : throw new NotSupportedException("Legacy DELETE course is a no-op");

    /// <summary>The Active|Archived toggle.</summary>
    public Task SetArchivedAsync(int id, bool archived, CancellationToken ct = default)
        => Api.SetArchivedV2Async(id, archived, ct);

    /// <summary>
    ///     The count of players without a course — v2 only; 0 in legacy.
    /// </summary>
    public Task<int> CountPlayersWithoutCourseAsync(CancellationToken ct = default)
        => IsV2 ? Api.CountPlayersWithoutCourseV2Async(ct) : Task.FromResult(0);

    // --------------------------------------------------------------------
    // PDF
    // --------------------------------------------------------------------

    /// <summary>
    ///     The server-printed course PDF. <paramref name="lang"/> is passed
    ///     through to the server.
    /// </summary>
    public Task<byte[]> GetPdfAsync(int id, string? lang, CancellationToken ct = default)
        => Api.GetCoursePdfV2Async(id, lang, ct);

    // --------------------------------------------------------------------
    // Tree READ
    // --------------------------------------------------------------------

    /// <summary>
    ///     Days → muscles → exercise rows — one nested call on v2; legacy
    ///     composes the same CourseTree from the full course detail.
    /// </summary>
    public async Task<CourseTree> GetTreeAsync(int id, CancellationToken ct = default) => IsV2
        ? CourseTreeOps.FromV2(await Api.GetTreeV2Async(id, ct).ConfigureAwait(false))
        : CourseTreeOps.FromFullCourse(await Api.GetFullCourseAsync(id, ct).ConfigureAwait(false));

    /// <summary>
    ///     The course-builder read: v2 uses the nested tree; legacy reads the
    ///     course days and then each day's muscle links.
    /// </summary>
    public async Task<CourseTree> GetBuilderTreeAsync(int id, CancellationToken ct = default)
    {
        if (IsV2) return CourseTreeOps.FromV2(await Api.GetTreeV2Async(id, ct).ConfigureAwait(false));

        // A course with no days yields an empty tree. Each day's muscles are fetched one after
        // another, one paged walk per day.
        var days = (await Api.GetCourseAsync(id, "days", ct).ConfigureAwait(false)).Days ?? [];
        Dictionary<int, IReadOnlyList<DayMuscleLink>> muscles = [];
        foreach (var day in days)
            muscles[day.Id] = await GetDayMusclesAsync(day.Id, ct).ConfigureAwait(false);
        // The lookup cannot miss, because every day passed in was given an entry in the loop
        // above.
        return CourseTreeOps.FromLinks(days, cd => muscles[cd]);
    }

    /// <summary>
    ///     All muscle links of a course day, walked page by page up to the cap.
    /// </summary>
    public async Task<IReadOnlyList<DayMuscleLink>> GetDayMusclesAsync(int courseDayId,
        CancellationToken ct = default)
    {
        List<DayMuscleLink> rows = [];
        for (var page = 1; page <= MaxPages; page++)
        {
            var result = await Api.GetDayMusclesPageAsync(courseDayId, page, ct).ConfigureAwait(false);
            rows.AddRange(result.Items);
            // Paging stops at the server's last page or at MaxPages, whichever comes first. Rows
            // beyond 25 pages are never read.
            if (page >= result.LastPage) break;
        }
        // keep only the rows of this course day
        return [.. rows.Where(r => r.Day?.Id == courseDayId)];
    }

    // --------------------------------------------------------------------
    // Tree SAVE
    // --------------------------------------------------------------------

    /// <summary>
    ///     The nested v2 tree save. Returns the tree re-read from the response.
    /// </summary>
    public async Task<CourseTree> SaveTreeAsync(int id, CourseTree tree, CancellationToken ct = default)
        => CourseTreeOps.FromV2(await Api.SaveTreeV2Async(id, CourseTreeOps.ToPayload(tree), ct).ConfigureAwait(false));

    /// <summary>Add a day to the course.</summary>
    public Task<int> AddDayAsync(int courseId, int dayId, CancellationToken ct = default)
        => Api.AddCourseDayAsync(courseId, dayId, ct);

    /// <summary>Remove a course day.</summary>
    public Task RemoveDayAsync(int courseDayId, CancellationToken ct = default)
        => Api.DeleteCourseDayAsync(courseDayId, ct);

    /// <summary>Add a muscle to a course day.</summary>
    public Task<int> AddMuscleAsync(int courseDayId, int muscleId, CancellationToken ct = default)
        => Api.AddDayMuscleAsync(courseDayId, muscleId, ct);

    /// <summary>
    ///     Remove a muscle, then check that it is really gone.
    /// </summary>
    public async Task RemoveMuscleAsync(int dayMuscleId, CancellationToken ct = default)
    {
        await Api.DeleteDayMuscleAsync(dayMuscleId, ct).ConfigureAwait(false);
        // a successful delete response is verified by an existence check
        if (await Api.DayMuscleExistsAsync(dayMuscleId, ct).ConfigureAwait(false))
            throw new NotDeletedException();
    }

    /// <summary>
    ///     Remove an exercise row, then check that it is really gone.
    /// </summary>
    public async Task RemoveExerciseAsync(int muscleTrainingId, CancellationToken ct = default)
    {
        await Api.DeleteMuscleTrainingAsync(muscleTrainingId, ct).ConfigureAwait(false);
        if (await Api.MuscleTrainingExistsAsync(muscleTrainingId, ct).ConfigureAwait(false))
            throw new NotDeletedException();
    }

    /// <summary>
    ///     Add an exercise: reuse a matching push or create one, then add the
    ///     exercise row. Returns the new link id.
    /// </summary>
    public async Task<int> AddExerciseAsync(int dayMuscleId, int trainingId, string numbers,
        IReadOnlyList<LibraryItem> pushes, CancellationToken ct = default)
    {
        var push = TrainingText.FindPush(pushes, numbers);
        // The push lookup runs before any create, so an existing push with the same numbers is
        // reused instead of duplicated.
        var pushId = push?.Id ?? await Api.CreatePushAsync(numbers, ct).ConfigureAwait(false);
        return await Api.AddMuscleTrainingAsync(dayMuscleId, trainingId, pushId, ct).ConfigureAwait(false);
    }

    // --------------------------------------------------------------------
    // Library + player pickers
    // --------------------------------------------------------------------

    /// <summary>
    ///     Library fetch by kind; v2 can also filter by muscle.
    /// </summary>
    public Task<IReadOnlyList<LibraryItem>> GetLibraryAsync(LibraryKind kind, string? search = null,
        int? muscleId = null, CancellationToken ct = default)
        => IsV2
            ? Api.GetLibraryV2Async(kind, search, muscleId, ct)
            : Api.GetLibraryLegacyAsync(kind, search, ct);

    /// <summary>Player picker search.</summary>
    public Task<IReadOnlyList<MiniUser>> SearchPlayersAsync(string? search, CancellationToken ct = default)
        => IsV2 ? Api.SearchPlayersV2Async(search, ct) : Api.SearchPlayersLegacyAsync(search, ct);

    // --------------------------------------------------------------------
    // Copy-course
    // --------------------------------------------------------------------

    /// <summary>
    ///     The legacy create-course body for a target player — the title with
    ///     the source's details/weight; an empty price becomes "0".
    /// </summary>
    public static LegacyCourseBody CopyBody(Course source, string title, int playerId)
    {
        // The copied price goes through the same cleaning as the form. An empty result, e.g. from
        // a null price, is sent as "0".
        var price = TrainingText.CleanNumber(source.Price);
        return new LegacyCourseBody
        {
            Title = title.Trim(),
            PlayerId = playerId,
            Details = source.Details,
            Weight = source.Weight,
            Price = string.IsNullOrEmpty(price) ? "0" : price,
        };
    }

    /// <summary>
    ///     Legacy deep copy: create the course, then add its days, muscles and
    ///     exercises one at a time, reusing the source pushes. Exercises without
    ///     a push are skipped and counted.
    /// </summary>
    public async Task<CopyResult> LegacyDeepCopyAsync(Course source, CourseTree tree,
        string title, int playerId, CancellationToken ct = default)
    {
        var courseId = await Api.CreateCourseAsync(CopyBody(source, title, playerId), ct).ConfigureAwait(false);
        try
        {
            // Only a failure while adding days, muscles or exercises is wrapped. A failure in
            // CreateCourseAsync above propagates unwrapped because no course exists yet.
            var skipped = await CopyTreeIntoAsync(courseId, tree, ct).ConfigureAwait(false);
            return new CopyResult(courseId, skipped, false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // the created course stays; report it as a partial copy
            throw new PartialCopyException(courseId, ex);
        }
    }

    /// <summary>Add the tree into a fresh course; returns the skipped count.</summary>
    private async Task<int> CopyTreeIntoAsync(int courseId, CourseTree tree, CancellationToken ct)
    {
        var skipped = 0;
        foreach (var day in tree.Days)
        {
            // The server returns new course-day and day-muscle ids. Children must be attached to
            // these new ids, not to the source tree's ids.
            var courseDayId = await Api.AddCourseDayAsync(courseId, day.Day.Id, ct).ConfigureAwait(false);
            foreach (var muscle in day.Muscles)
            {
                var dayMuscleId = await Api.AddDayMuscleAsync(courseDayId, muscle.Muscle.Id, ct)
                    .ConfigureAwait(false);
                foreach (var exercise in muscle.Exercises)
                {
                    // An exercise is copied only when both its push id and its training id are
                    // positive. Anything else adds to the skipped count instead of failing the
                    // copy.
                    if (exercise.Push is not { Id: > 0 } push || exercise.Training.Id <= 0)
                    {
                        skipped++;
                        continue; // push-less copy skip
                    }

                    await Api.AddMuscleTrainingAsync(dayMuscleId, exercise.Training.Id, push.Id, ct)
                        .ConfigureAwait(false);
                }
            }
        }

        return skipped;
    }

    /// <summary>
    ///     Copy a course. v2 uses the server copy; legacy requires a player and
    ///     performs the deep copy.
    /// </summary>
    public async Task<CopyResult> CopyAsync(int courseId, string title, bool asTemplate, int? playerId,
        CancellationToken ct = default)
    {
        if (IsV2)
            return new CopyResult(
                await Api.CopyCourseV2Async(courseId, title, asTemplate, playerId, ct).ConfigureAwait(false), 0, false);

        // Legacy has no server-side copy, so a target player is required and asTemplate is
        // ignored.
        if (playerId is not { } pid) throw new ArgumentException("A player is required", nameof(playerId));
        var (course, tree) = await LegacySourceAsync(courseId, ct).ConfigureAwait(false);
        return await LegacyDeepCopyAsync(course, tree, title, pid, ct).ConfigureAwait(false);
    }

    // --------------------------------------------------------------------
    // Assign-to-another-player
    // --------------------------------------------------------------------

    /// <summary>
    ///     Assign to N players. v2 sends the whole list in one request and
    ///     returns its result; legacy deep-copies the source course for every
    ///     target, skipping duplicates and the course's own player.
    /// </summary>
    public async Task<AssignResult> AssignAsync(int courseId, IReadOnlyList<int> playerIds,
        bool notify, string? startsOn, string? endsOn,
        IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default)
    {
        // The distinct list is what v2 sends and what legacy copies for, so progress totals count
        // unique ids. Duplicate detection below walks the raw input instead.
        var ids = playerIds.Distinct().ToList();

        if (IsV2)
        {
            var batch = await Api.AssignCourseV2Async(courseId, ids, notify,
                TrainingText.Optional(startsOn), TrainingText.Optional(endsOn), ct).ConfigureAwait(false);
            // v2 gives no per-target progress. One final report marks the whole batch as done
            // after the request returns.
            progress?.Report((ids.Count, ids.Count));
            return batch;
        }

        var result = new AssignResult();

        // Duplicate targets collapse with a "duplicate" skip entry
        HashSet<int> seen = [];
        // Only the second and later occurrences are reported. For input [5, 5, 7] the first 5 is
        // still copied, one "duplicate" skip is added for 5, and the progress total is 2.
        foreach (var pid in playerIds)
        {
            if (!seen.Add(pid)) result.Skipped.Add(new AssignSkipped { PlayerId = pid, Reason = "duplicate" });
        }

        // the source read fails the whole batch when the course is not reachable
        var (course, tree) = await LegacySourceAsync(courseId, ct).ConfigureAwait(false);
        var done = 0;
        progress?.Report((0, ids.Count));

        foreach (var pid in ids)
        {
            // Legacy only skips a target equal to the source course's player. A course with a null
            // PlayerId never matches, so every target is copied.
            if (pid == course.PlayerId)
            {
                result.Skipped.Add(new AssignSkipped { PlayerId = pid, Reason = "same_player" });
            }
            else
            {
                try
                {
                    // Same title as the source (trimmed; "#id" when it has none)
                    var title = string.IsNullOrWhiteSpace(course.Title)
                        ? "#" + (course.Id > 0 ? course.Id : courseId).ToString(
                            System.Globalization.CultureInfo.InvariantCulture)
                        : course.Title.Trim();
                    // Every target reuses the same source course and tree read once above, so the
                    // source is not re-read per player.
                    var copy = await LegacyDeepCopyAsync(course, tree, title, pid, ct).ConfigureAwait(false);
                    result.Created.Add(new AssignCreated { PlayerId = pid, CourseId = copy.CourseId });
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // one failing target never aborts the rest
                    result.Skipped.Add(new AssignSkipped
                    {
                        PlayerId = pid,
                        Reason = ex is PartialCopyException ? "partial" : "failed",
                    });
                }
            }

            // Progress is reported once per unique target whether it was created or skipped, so
            // Done ends equal to Total.
            progress?.Report((++done, ids.Count));
        }

        return result;
    }

    /// <summary>
    ///     The legacy read of the source course — the course row (with the
    ///     gym gate) and its tree from the full course detail.
    /// </summary>
    private async Task<(Course Course, CourseTree Tree)> LegacySourceAsync(int courseId, CancellationToken ct)
    {
        var course = await Api.GetCourseAsync(courseId, null, ct).ConfigureAwait(false);
        if (IsOtherGym(course)) throw OtherGym();

        var detail = await Api.GetFullCourseAsync(courseId, ct).ConfigureAwait(false);
        return (course, CourseTreeOps.FromFullCourse(detail));
    }
}

/// <summary>A delete reported success but the row still exists.</summary>
public sealed class NotDeletedException : Exception
{
    public NotDeletedException() : base("not-deleted")
    {
    }
}

/// <summary>
///     A deep copy failed after the course row was created; the partial
///     course stays.
/// </summary>
public sealed class PartialCopyException(int courseId, Exception inner)
    : Exception("copy-partial", inner)
{
    public int CourseId { get; } = courseId;
}
