/*
 * Serves every ITrainingApi call from fixed in-memory sample data and returns already-completed
 * tasks, so no request reaches a server. MakeCourse builds the course rows. Tree and Ex build the
 * exercise tree, and Full and GetDayMusclesPageAsync reshape that same tree, which keeps the three
 * views consistent. Write methods return fixed ids or completed tasks and store nothing, so later
 * reads never show the changes. Reads rebuild their objects from the static arrays on each call,
 * and Page ignores the requested page and take.
 */
using System.Globalization;
using ElmeRo.Core.Api;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.Demo;

/// <summary>مزوّد تجريبي لواجهة التمارين يعيد بيانات ثابتة دون اتصال بالخادم.</summary>
public sealed class DemoTrainingApi : ITrainingApi
{
    // بيانات تجريبية ثابتة بأسماء وأرقام وهمية
    private static readonly MiniUser Captain = new() { Id = 7, Name = "حسن علي", Phone = "07700000000" };
    /// <summary>
    /// Courses, Full and GetCoursesV2Async refer to these players by array index, so reordering the
    /// array changes which player each course shows.
    /// </summary>
    private static readonly MiniUser[] Players =
    [
        new() { Id = 101, Name = "مصطفى كريم", Phone = "07801112233" },
        new() { Id = 102, Name = "علي حيدر", Phone = "07712223344" },
        new() { Id = 103, Name = "زينب محمد", Phone = "07503334455" },
        new() { Id = 104, Name = "حسين عباس الموسوي", Phone = "07824445566" }
    ];

    /// <summary>
    /// Tree creates its own IdName values with these ids and names rather than pointing at this
    /// array, so a rename here must also be made there.
    /// </summary>
    private static readonly LibraryItem[] Days =
    [
        new() { Id = 1, Name = "السبت" }, new() { Id = 2, Name = "الأحد" }, new() { Id = 3, Name = "الاثنين" },
        new() { Id = 4, Name = "الثلاثاء" }, new() { Id = 5, Name = "الأربعاء" }
    ];

    /// <summary>
    /// Tree uses muscle ids 1, 2 and 5 from this list through separate IdName copies, the same way
    /// it does for days.
    /// </summary>
    private static readonly LibraryItem[] Muscles =
    [
        new() { Id = 1, Name = "صدر" }, new() { Id = 2, Name = "ظهر" }, new() { Id = 3, Name = "أكتاف" },
        new() { Id = 4, Name = "أرجل" }, new() { Id = 5, Name = "بطن" }
    ];

    /// <summary>
    /// Tree picks exercises by index (0, 1, 5, 2, 3), so index 4 never appears in the tree. Entries
    /// without Equipment leave that optional field unset, and MuscleId drives the muscle filter in
    /// GetLibraryV2Async.
    /// </summary>
    private static readonly LibraryItem[] Trainings =
    [
        new() { Id = 11, Name = "ضغط بنش مستوي بالبار", MuscleId = 1, Equipment = "بار" },
        new() { Id = 12, Name = "تفتيح دمبل على بنش مائل", MuscleId = 1, Equipment = "دمبل" },
        new() { Id = 13, Name = "سحب أمامي", MuscleId = 2 },
        new() { Id = 14, Name = "تجديف بالبار", MuscleId = 2, Equipment = "بار" },
        new() { Id = 15, Name = "سكوات", MuscleId = 4 },
        new() { Id = 16, Name = "بلانك", MuscleId = 5 }
    ];

    /// <summary>
    /// Push entries carry Numbers instead of Name, so the library search falls back to Numbers for
    /// them.
    /// </summary>
    private static readonly LibraryItem[] Pushes =
    [
        new() { Id = 1, Numbers = "4×12" }, new() { Id = 2, Numbers = "3×10" }, new() { Id = 3, Numbers = "4×8-12" }
    ];

    // حالات تغطي عرض الواجهة: عنوان طويل جدًا وحقول اختيارية غائبة
    private static readonly Course[] Courses = [
        MakeCourse(1, "قوة 12 أسبوع", Players[0]),
        MakeCourse(2, "تنشيف وتضخيم", Players[1]),
        MakeCourse(3, "برنامج المبتدئين", Players[2]),
        MakeCourse(4, "لياقة عامة مع كارديو يومي لمدة شهرين كاملين", Players[3]),
    ];

    /// <summary>
    /// The id decides the optional fields: only id 1 gets details, weight, start and end values and
    /// notes. Odd ids get price "30000" and even ids get "0". DaysCount and ExercisesCount are
    /// fixed at 3 and 9 and are not derived from the tree. The day part of CreatedAt is 16 minus
    /// id, so id 1 gives "15" and id 4 gives "12".
    /// </summary>
    private static Course MakeCourse(int id, string title, MiniUser? player, bool template = false,
        string status = "active") => new()
    {
        Id = id,
        Title = title,
        Details = id == 1 ? "تمارين قوة مع نظام غذائي عالي البروتين." : null,
        Weight = id == 1 ? "82 كغم" : null,
        Price = id % 2 == 1 ? "30000" : "0",
        CaptainId = Captain.Id,
        Captain = Captain,
        PlayerId = player?.Id,
        Player = player,
        IsTemplate = template,
        Status = status,
        StartsOn = id == 1 ? "2026-11-01" : null,
        EndsOn = id == 1 ? "2027-01-31" : null,
        Notes = id == 1 ? "راحة يوم الجمعة." : null,
        DaysCount = 3,
        ExercisesCount = 9,
        CreatedAt = "2026-11-" + (16 - id).ToString("00", CultureInfo.InvariantCulture) + " 10:00:00"
    };

    /// <summary>
    /// Position is always 0, and Push reuses the exercise id as its own id. Push Numbers joins sets
    /// and reps, so Ex(41, ..., 3, "12") gives "3×12". Rest defaults to 90 seconds, and weight,
    /// tempo and notes default to null.
    /// </summary>
    private static V2Exercise Ex(int id, LibraryItem t, int sets, string reps, int? rest = 90, decimal? kg = null,
        string? tempo = null, string? notes = null) => new()
    {
        Id = id, Training = t, Position = 0, Sets = sets, Reps = reps, RestSeconds = rest,
        WeightKg = kg, Tempo = tempo, Notes = notes,
        Push = new PushRef { Id = id, Numbers = $"{sets}×{reps}" }
    };

    /// <summary>
    /// Returns a new tree on each call, so callers can change it freely. Course-day ids run 20 to
    /// 22, day-muscle ids 30 to 32 and exercise ids 40 to 44.
    /// </summary>
    private static V2Tree Tree()
    {
        // These int values convert implicitly to the decimal? weight parameter of Ex.
        int chestWeightKg = 60;
        int backWeightKg = 50;
        return new V2Tree
        {
            Days =
            [
                new V2Day
                {
                    // The third day below has an empty Muscles list, which gives the no-muscles
                    // display case some data.
                    Id = 20, Day = new IdName { Id = 1, Name = "السبت" }, Position = 0,
                    Muscles =
                    [
                        new V2Muscle
                        {
                            Id = 30, Muscle = new IdName { Id = 1, Name = "صدر" }, Position = 0,
                            Exercises =
                            [
                                Ex(40, Trainings[0], 4, "8-12", 120, chestWeightKg,   "3-1-1", "ابدأ بإحماء خفيف"),
                                Ex(41, Trainings[1], 3, "12")
                            ]
                        },
                        new V2Muscle
                        {
                            Id = 31, Muscle = new IdName { Id = 5, Name = "بطن" }, Position = 1,
                            Exercises = [Ex(42, Trainings[5], 3, "45", 60)]
                        }
                    ]
                },
                new V2Day
                {
                    Id = 21, Day = new IdName { Id = 2, Name = "الأحد" }, Position = 1,
                    Muscles =
                    [
                        new V2Muscle
                        {
                            Id = 32, Muscle = new IdName { Id = 2, Name = "ظهر" }, Position = 0,
                            Exercises = [Ex(43, Trainings[2], 4, "10"), Ex(44, Trainings[3], 4, "8-10", 90, backWeightKg)]
                        }
                    ]
                },
                new V2Day
                {
                    Id = 22, Day = new IdName { Id = 3, Name = "الاثنين" }, Position = 2, Muscles = []
                }
            ]
        };
    }

    /// <summary>
    /// Day and muscle ids here come from the library items (d.Day.Id, m.Muscle.Id), not from the
    /// link ids 20 and 30, while each training link keeps its exercise id. Title and player always
    /// come from the first course, whatever id was requested.
    /// </summary>
    private static FullCourse Full() => new()
    {
        Title = Courses[0].Title,
        Captain = Captain,
        Player = Players[0],
        Days = Tree().Days.Select(d => new FullDay
        {
            Id = d.Day.Id,
            Name = d.Day.Name,
            Muscles = d.Muscles.Select(m => new FullMuscle
            {
                Id = m.Muscle.Id,
                Name = m.Muscle.Name,
                Trainings = m.Exercises.Select(e => new MuscleTrainingLink
                {
                    Id = e.Id,
                    Training = e.Training,
                    Push = e.Push
                }).ToList()
            }).ToList()
        }).ToList()
    };

    /// <summary>
    /// Passes the fixed values 1, 1 and 15 together with the row count, so the result never depends
    /// on the caller's page or take.
    /// </summary>
    private static TrainingPage<T> Page<T>(IReadOnlyList<T> rows) =>
        new(rows, 1, 1, rows.Count, 15);

    /// <summary>
    /// Only ids 1 to 4 exist here. Any other id, including the template id 5 and the archived id 6
    /// from GetCoursesV2Async, throws a NotFound ApiException with status 404.
    /// </summary>
    private static Course Find(int id) => Courses.FirstOrDefault(c => c.Id == id)
        ?? throw new ApiException(ApiErrorKind.NotFound, 404, "model not found");

    /// <summary>
    /// The title filter uses string.Contains on the trimmed text, which is case-sensitive. A blank
    /// or whitespace-only title returns all four courses.
    /// </summary>
    public Task<TrainingPage<Course>> GetMyGymCoursesAsync(int page, int take, string? title, CancellationToken ct = default)
        => Task.FromResult(Page(Courses.Where(c =>
            string.IsNullOrWhiteSpace(title) || c.Title.Contains(title.Trim())).ToList()));

    public Task<Course> GetCourseAsync(int id, string? include = null, CancellationToken ct = default)
    {
        // Find throws first, so the detailed branch only runs for a course that exists.
        Course c = Find(id);
        // العلاقات الإضافية لا تظهر إلا عند الطلب صراحة
        if (include?.Contains("days") == true)
        {
            // A new course is built instead of setting Days on the shared static instance, so
            // later calls made without include do not see the days.
            Course detailed = MakeCourse(c.Id, c.Title, c.Player);
            // These links carry the course-day ids 20 to 22 together with the library day values.
            detailed.Days = Tree().Days.Select(d => new CourseDayLink { Id = d.Id, Day = d.Day }).ToList();
            return Task.FromResult(detailed);
        }
        return Task.FromResult(c);
    }

    /// <summary>
    /// Always returns id 1 and stores nothing from the body.
    /// </summary>
    public Task<int> CreateCourseAsync(LegacyCourseBody body, CancellationToken ct = default) => Task.FromResult(1);
    public Task UpdateCourseAsync(int id, LegacyCourseBody body, CancellationToken ct = default) => Task.CompletedTask;
    public Task<FullCourse> GetFullCourseAsync(int id, CancellationToken ct = default) => Task.FromResult(Full());

    public Task<TrainingPage<DayMuscleLink>> GetDayMusclesPageAsync(int courseDayId, int page, CancellationToken ct = default)
    {
        // An unknown course-day id gives an empty page rather than an error, and course day 22 has
        // no muscles.
        var muscles = Tree().Days.FirstOrDefault(d => d.Id == courseDayId)?.Muscles ?? new List<V2Muscle>();
        return Task.FromResult(Page(muscles.Select(m => new DayMuscleLink
        {
            Id = m.Id,
            Muscle = m.Muscle,
            Day = new IdOnly { Id = courseDayId },
            Trainings = m.Exercises.Select(e => new MuscleTrainingLink
            {
                Id = e.Id, Training = e.Training, Push = e.Push
            }).ToList()
        }).ToList()));
    }

    /// <summary>
    /// Every add method returns the fixed id 99, whatever the arguments.
    /// </summary>
    public Task<int> AddCourseDayAsync(int courseId, int dayId, CancellationToken ct = default) => Task.FromResult(99);
    public Task DeleteCourseDayAsync(int courseDayId, CancellationToken ct = default) => Task.CompletedTask;
    public Task<int> AddDayMuscleAsync(int courseDayId, int muscleId, CancellationToken ct = default) => Task.FromResult(99);
    public Task DeleteDayMuscleAsync(int id, CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// Always false, so callers never find a record they have just added.
    /// </summary>
    public Task<bool> DayMuscleExistsAsync(int id, CancellationToken ct = default) => Task.FromResult(false);
    public Task<int> AddMuscleTrainingAsync(int dayMuscleId, int trainingId, int pushId, CancellationToken ct = default) => Task.FromResult(99);
    public Task DeleteMuscleTrainingAsync(int id, CancellationToken ct = default) => Task.CompletedTask;
    public Task<bool> MuscleTrainingExistsAsync(int id, CancellationToken ct = default) => Task.FromResult(false);
    /// <summary>
    /// Always returns 9 and does not add a row to Pushes.
    /// </summary>
    public Task<int> CreatePushAsync(string numbers, CancellationToken ct = default) => Task.FromResult(9);

    /// <summary>
    /// Delegates to the V2 lookup without a muscle filter.
    /// </summary>
    public Task<IReadOnlyList<LibraryItem>> GetLibraryLegacyAsync(LibraryKind kind, string? search, CancellationToken ct = default)
        => GetLibraryV2Async(kind, search, null, ct);

    /// <summary>
    /// Matches names only, never phone numbers. A blank search returns all four players.
    /// </summary>
    public Task<IReadOnlyList<MiniUser>> SearchPlayersLegacyAsync(string? search, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<MiniUser>>(Players.Where(p =>
            string.IsNullOrWhiteSpace(search) || p.Name.Contains(search.Trim())).ToList());

    // V2

    public Task<TrainingPage<Course>> GetCoursesV2Async(V2CourseQuery query, CancellationToken ct = default)
    {
        // The checks run in order: IsTemplate true wins, then status "archived", otherwise the
        // four fixed courses. Any other query fields are ignored.
        IEnumerable<Course> rows = query.IsTemplate == true ? [MakeCourse(5, "قالب تضخيم 8 أسابيع", null, true)]
            : query.Status == "archived" ? [MakeCourse(6, "برنامج قديم", Players[1], false, "archived")]
            : Courses;
        return Task.FromResult(Page(rows.ToList()));
    }

    public Task<Course> GetCourseV2Async(int id, CancellationToken ct = default) => Task.FromResult(Find(id));
    
    public Task<int> CreateCourseV2Async(V2CourseBody body, CancellationToken ct = default) => Task.FromResult(1);

    public Task UpdateCourseV2Async(int id, V2CourseBody body, CancellationToken ct = default) => Task.CompletedTask;
    public Task DeleteCourseV2Async(int id, CancellationToken ct = default) => Task.CompletedTask;
    
    public Task<V2Tree> GetTreeV2Async(int id, CancellationToken ct = default) => Task.FromResult(Tree());
    /// <summary>
    /// Ignores the payload and returns the fixed tree, so a client's edits come back replaced by
    /// the sample data.
    /// </summary>
    public Task<V2Tree> SaveTreeV2Async(int id, TreePayload payload, CancellationToken ct = default) => Task.FromResult(Tree());
    public Task<int> CopyCourseV2Async(int id, string title, bool asTemplate, int? playerId, CancellationToken ct = default) => Task.FromResult(1);

    /// <summary>
    /// For example, ids [101, 102] skip 101 and create 102 with course id 152 (50 + 102). An empty
    /// list gives empty Created and Skipped lists.
    /// </summary>
    public Task<AssignResult> AssignCourseV2Async(int id, IReadOnlyList<int> playerIds, bool notify, string? startsOn, string? endsOn, CancellationToken ct = default)
        => Task.FromResult(new AssignResult
        {
            // أول لاعب يُتخطّى بسبب has_course والباقي يُنشأ
            Created = playerIds.Skip(1).Select(p => new AssignCreated { PlayerId = p, CourseId = 50 + p }).ToList(),
            Skipped = playerIds.Take(1).Select(p => new AssignSkipped { PlayerId = p, Reason = "has_course" }).ToList()
        });

    public Task SetArchivedV2Async(int id, bool archived, CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// A fixed count with no link to the Players array.
    /// </summary>
    public Task<int> CountPlayersWithoutCourseV2Async(CancellationToken ct = default) => Task.FromResult(17);
    /// <summary>
    /// Returns only the nine-byte header line, whatever id and lang are.
    /// </summary>
    public Task<byte[]> GetCoursePdfV2Async(int id, string lang, CancellationToken ct = default)
        => Task.FromResult<byte[]>("%PDF-1.4\n"u8.ToArray());

    public Task<IReadOnlyList<LibraryItem>> GetLibraryV2Async(LibraryKind kind, string? search, int? muscleId = null, CancellationToken ct = default)
    {
        // The default arm covers Pushes and any other kind. A null muscleId returns every
        // training.
        IEnumerable<LibraryItem> rows = kind switch
        {
            LibraryKind.Days => Days,
            LibraryKind.Muscles => Muscles,
            LibraryKind.Trainings => Trainings.Where(t => muscleId == null || t.MuscleId == muscleId),
            _ => Pushes
        };
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Name is used first, Numbers for pushes, and an empty string otherwise to avoid null.
            // Searching "4×" matches pushes 1 and 3.
            rows = rows.Where(r => (r.Name ?? r.Numbers ?? "").Contains(search.Trim()));
        }

        return Task.FromResult<IReadOnlyList<LibraryItem>>(rows.ToList());
    }

    /// <summary>
    /// Same behaviour as the legacy player search.
    /// </summary>
    public Task<IReadOnlyList<MiniUser>> SearchPlayersV2Async(string? search, CancellationToken ct = default)
        => SearchPlayersLegacyAsync(search, ct);
}
