/*
 * Builds and edits an immutable three-level course tree of days, muscles and exercises.
 * FromFullCourse, FromLinks and FromV2 turn API shapes into a CourseTree, giving every node a
 * string Key. Edit operations never mutate the tree. Each returns a new tree, finds nodes by Key
 * through MapDay and MapMuscle, and appends new nodes with keys from a shared counter. ToPayload
 * flattens the tree back with positions taken from the current order, and its JSON is used to
 * compare two trees. Scheme text such as "3×10" is also parsed, formatted and validated here.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ElmeRo.Core.Api;

namespace ElmeRo.Core.Training;

/// <summary>Сводка локального дерева курса.</summary>
public sealed record TreeStats(int Days, int Muscles, int Exercises);

public static partial class CourseTreeOps
{
    /// <summary>
    /// Process-wide counter behind NewKey. Interlocked gives concurrent callers distinct values,
    /// producing "n1", "n2" and so on. The "n" prefix differs from the first letters of the keys
    /// the builders derive ("d", "cd", "dm", "e", "mt").
    /// </summary>
    private static int _seq;
    public static string NewKey() => "n" + Interlocked.Increment(ref _seq).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Разбор «3×10» → (sets, reps); не то → (null, null).</summary>
    public static (int? Sets, string? Reps) ParseScheme(string? numbers)
    {
        // Digits are normalized first, then all whitespace is removed so spaced input still
        // matches. For example, "3 x 8-12" becomes "3x8-12" and parses to (3, "8-12"). Group 1
        // allows at most three digits, so int.Parse cannot overflow.
        string compact = Spaces().Replace(TrainingText.ToAsciiDigits(numbers), "");
        var m = SchemePattern().Match(compact);
        return m.Success ? (int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), m.Groups[2].Value) : (null, null);
    }

    /// <summary>Ровно обратное к <see cref="ParseScheme"/>: «3×10».</summary>
    public static string? FormatScheme(int? sets, string? reps)
    {
        string? r = reps?.Trim();
        // Worked cases: (3, "10") gives "3 × 10", (3, null) gives "3", (0, "10") gives "10", and
        // (null, " ") gives null. The spaced "×" output parses back, because ParseScheme strips
        // spaces.
        if (sets is > 0 && !string.IsNullOrEmpty(r)) return sets.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " × " + r;
        if (sets is > 0) return sets.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return string.IsNullOrEmpty(r) ? null : r;
    }

    /// <summary>Схема упражнения для подписи: своя, либо чужая из пуша (ссылается, не копируется).</summary>
    public static string? SchemeLabel(TreeExercise ex) => FormatScheme(ex.Scheme.Sets, ex.Scheme.Reps) ?? ex.Push?.Numbers;

    /// <summary>Ошибки полей схемы по ключам полей; пустой словарь → ошибок нет.</summary>
    public static IReadOnlyDictionary<string, string> SchemeErrors(ExerciseScheme s)
    {
        Dictionary<string, string> e = new();
        // Each rule adds an entry only when its field is set. Null fields and blank reps produce
        // no error, and reps are checked after trimming and digit normalization.
        if (s.Sets is int su && (su < 1 || su > 99)) e["sets"] = "Tr_errors_setsRange";
        if (!string.IsNullOrWhiteSpace(s.Reps) && !RepsPattern().IsMatch(TrainingText.ToAsciiDigits(s.Reps!.Trim()))) e["reps"] = "Tr_errors_repsFormat";
        if (s.RestSeconds is int r && (r < 0 || r > 3600)) e["rest"] = "Tr_errors_restRange";
        if (s.WeightKg is decimal w && (w < 0 || w > 9999)) e["weight"] = "Tr_errors_weightRange";
        // Length is measured after trimming, so surrounding spaces don't count toward the
        // 20-character limit.
        if (s.Tempo is { } tm && tm.Trim().Length > 20) e["tempo"] = "Tr_errors_tempoLong";
        return e;
    }

    // ────────── сборка из данных ──────────

    public static CourseTree FromFullCourse(FullCourse? course) =>
        new((course?.Days ?? new()).Select((d, i) => new TreeDay(null, "d" + i + "-" + d.Id, new TreeRef(d.Id, d.Name),
            (d.Muscles ?? new()).Select((m, j) => new TreeMuscle(null, "d" + i + "m" + j + "-" + m.Id, new TreeRef(m.Id, m.Name),
                (m.Trainings ?? new()).Select(FromLink).ToList<TreeExercise>())).ToList<TreeMuscle>())).ToList<TreeDay>());

    /// <summary>
    /// Days keep their input order, and musclesOf is called once per day with the day link's Id,
    /// its order also kept. Only exercises are sorted, by link Id. A missing Day or Muscle gives a
    /// ref id of 0.
    /// </summary>
    public static CourseTree FromLinks(IEnumerable<CourseDayLink> days, Func<int, IReadOnlyList<DayMuscleLink>> musclesOf) =>
        new(days.Select(d => new TreeDay(d.Id, "cd" + d.Id, new TreeRef(d.Day?.Id ?? 0, d.Day?.Name),
            musclesOf(d.Id).Select(m => new TreeMuscle(m.Id, "dm" + m.Id, new TreeRef(m.Muscle?.Id ?? 0, m.Muscle?.Name),
                (m.Trainings ?? new()).OrderBy(t => t.Id).Select(FromLink).ToList<TreeExercise>())).ToList<TreeMuscle>())).ToList<TreeDay>());

    private static TreeExercise FromLink(MuscleTrainingLink mt)
    {
        // Only sets and reps are recovered, parsed from the push's numbers string. Rest, weight,
        // tempo and notes stay at ExerciseScheme.Empty values.
        var (s, reps) = ParseScheme(mt.Push?.Numbers);
        return new TreeExercise(mt.Id, "e" + mt.Id,
            new TreeTraining(mt.Training?.Id ?? 0, mt.Training?.Name, mt.Training?.ImageUrl, mt.Training?.VideoUrl),
            ExerciseScheme.Empty with { Sets = s, Reps = reps },
            mt.Push is { } p ? new PushRef { Id = p.Id, Numbers = p.Numbers } : null);
    }

    /// <summary>Порядок по position (NULLS LAST), равные — исходный.</summary>
    private static IEnumerable<T> ByPosition<T>(IEnumerable<T>? rows, Func<T, int?> position) =>
        (rows ?? Array.Empty<T>()).Select((r, i) => (r, i)).OrderBy(x => position(x.r) ?? int.MaxValue).ThenBy(x => x.i).Select(x => x.r);

    /// <summary>Серверное v2-дерево → рабочий CourseTree, стабильные ключи по id.</summary>
    public static CourseTree FromV2(V2Tree? tree) =>
        new(ByPosition(tree?.Days, d => d.Position).Select(d => new TreeDay(d.Id, "cd" + d.Id, new TreeRef(d.Day?.Id ?? 0, d.Day?.Name),
            ByPosition(d.Muscles, m => m.Position).Select(m => new TreeMuscle(m.Id, "dm" + m.Id, new TreeRef(m.Muscle?.Id ?? 0, m.Muscle?.Name),
                ByPosition(m.Exercises, e => e.Position).Select(e => new TreeExercise(e.Id, "mt" + e.Id,
                    new TreeTraining(e.Training?.Id ?? 0, e.Training?.Name, e.Training?.ImageUrl, e.Training?.VideoUrl),
                    new ExerciseScheme(e.Sets, e.Reps, e.RestSeconds, e.WeightKg, e.Tempo, e.Notes), e.Push)).ToList<TreeExercise>())).ToList<TreeMuscle>())).ToList<TreeDay>());

    /// <summary>Рабочий → payload в позициях текущего порядка.</summary>
    public static TreePayload ToPayload(CourseTree tree) =>
        new()
        {
            Days = tree.Days.Select((d, i) => new TreePayloadDay
            {
                Id = d.Id, DayId = d.Day.Id, Position = i,
                Muscles = d.Muscles.Select((m, j) => new TreePayloadMuscle { Id = m.Id, MuscleId = m.Muscle.Id, Position = j,
                    Exercises = m.Exercises.Select((e, k) => new TreePayloadExercise { Id = e.Id, TrainingId = e.Training.Id, Position = k,
                        Sets = e.Scheme.Sets, Reps = TrainingText.Optional(e.Scheme.Reps), RestSeconds = e.Scheme.RestSeconds,
                        WeightKg = e.Scheme.WeightKg, Tempo = TrainingText.Optional(e.Scheme.Tempo), Notes = TrainingText.Optional(e.Scheme.Notes) }).ToList()
                }).ToList()
            }).ToList()
        };

    /// <summary>Сериализованный payload – нормализованная структура для «было/стало».</summary>
    public static string PayloadJson(CourseTree tree) => JsonSerializer.Serialize(ToPayload(tree), ApiJson.Options);

    /// <summary>
    /// Compares serialized payloads, so only what ToPayload carries counts: ids, referenced ids,
    /// positions and scheme fields. Names, URLs, keys and Push are ignored. Reordering nodes makes
    /// trees differ, because positions change.
    /// </summary>
    public static bool Same(CourseTree a, CourseTree b) => PayloadJson(a) == PayloadJson(b);

    public static TreeStats Stats(CourseTree? tree)
    {
        // A null tree counts as empty. For example, 2 days with 3 and 1 muscles holding 2, 0, 1
        // and 4 exercises give (2, 4, 7).
        var d = tree?.Days ?? Array.Empty<TreeDay>();
        var m = d.SelectMany(x => x.Muscles).ToList();
        return new TreeStats(d.Count, m.Count, m.Sum(x => x.Exercises.Count));
    }

    /// <summary>Сдвиг по рядам: dir=-1 – вверх, +1 – вниз.</summary>
    public static IReadOnlyList<T> Move<T>(IReadOnlyList<T> list, int index, int dir)
    {
        int j = index + dir;
        // An out-of-range source or target returns the same list instance unchanged. For example,
        // moving row 0 up gives j = -1.
        if (index < 0 || index >= list.Count || j < 0 || j >= list.Count) return list;
        // Swaps the two rows in a copy, so the input list is left as it was.
        List<T> r = list.ToList();
        (r[index], r[j]) = (r[j], r[index]);
        return r;
    }

    /// <summary>
    /// An unknown key gives FindIndex -1, which Move treats as out of range, leaving the order
    /// unchanged.
    /// </summary>
    private static IReadOnlyList<T> MoveByKey<T>(IReadOnlyList<T> list, Func<T, string> key, string k, int dir) =>
        Move(list, list.ToList().FindIndex(x => key(x) == k), dir);

    /// <summary>
    /// Every day whose Key matches is passed to fn. If none matches, the result holds the same days
    /// in a new tree.
    /// </summary>
    private static CourseTree MapDay(CourseTree t, string dayKey, Func<TreeDay, TreeDay> fn) =>
        new(t.Days.Select(d => d.Key == dayKey ? fn(d) : d).ToList());

    private static CourseTree MapMuscle(CourseTree t, string dayKey, string muscleKey, Func<TreeMuscle, TreeMuscle> fn) =>
        MapDay(t, dayKey, d => d with { Muscles = d.Muscles.Select(m => m.Key == muscleKey ? fn(m) : m).ToList() });

    public static CourseTree AddDay(CourseTree t, TreeRef day)
    {
        // The new day goes last, with a null Id, a fresh key and no muscles. Existing days are
        // copied in order.
        TreeDay[] r = new TreeDay[t.Days.Count + 1];
        int i = 0;
        foreach (var d in t.Days) r[i++] = d;
        r[i] = new TreeDay(null, NewKey(), day, Array.Empty<TreeMuscle>());
        return new CourseTree(r);
    }

    /// <summary>
    /// An unknown key leaves every day in place.
    /// </summary>
    public static CourseTree RemoveDay(CourseTree t, string dayKey) => new(t.Days.Where(d => d.Key != dayKey).ToList());

    public static CourseTree MoveDay(CourseTree t, string dayKey, int dir) => new(MoveByKey(t.Days, d => d.Key, dayKey, dir));

    /// <summary>
    /// Runs through MapDay, so an unknown dayKey adds nothing.
    /// </summary>
    public static CourseTree AddMuscle(CourseTree t, string dayKey, TreeRef muscle) => MapDay(t, dayKey, d =>
    {
        TreeMuscle[] r = new TreeMuscle[d.Muscles.Count + 1];
        int i = 0;
        foreach (var m in d.Muscles) r[i++] = m;
        r[i] = new TreeMuscle(null, NewKey(), muscle, Array.Empty<TreeExercise>());
        return d with { Muscles = r };
    });

    public static CourseTree RemoveMuscle(CourseTree t, string dayKey, string muscleKey) =>
        MapDay(t, dayKey, d => d with { Muscles = d.Muscles.Where(m => m.Key != muscleKey).ToList() });

    public static CourseTree MoveMuscle(CourseTree t, string dayKey, string muscleKey, int dir) =>
        MapDay(t, dayKey, d => d with { Muscles = MoveByKey(d.Muscles, m => m.Key, muscleKey, dir) });

    /// <summary>Новое упражнение – сразу со схемой, если она передана.</summary>
    public static CourseTree AddExercise(CourseTree t, string dayKey, string muscleKey, TreeTraining training, ExerciseScheme? scheme = null)
    {
        // A null scheme falls back to ExerciseScheme.Empty, and the new exercise never carries a
        // Push.
        return MapMuscle(t, dayKey, muscleKey, m =>
        {
            TreeExercise[] r = new TreeExercise[m.Exercises.Count + 1];
            int i = 0;
            foreach (var e in m.Exercises) r[i++] = e;
            r[i] = new TreeExercise(null, NewKey(), training, scheme ?? ExerciseScheme.Empty, null);
            return m with { Exercises = r };
        });
    }

    /// <summary>
    /// Only Scheme is replaced, and Push is kept. SchemeLabel therefore falls back to push numbers
    /// when the new scheme has neither positive sets nor reps.
    /// </summary>
    public static CourseTree UpdateExercise(CourseTree t, string dayKey, string muscleKey, string exKey, ExerciseScheme scheme) =>
        MapMuscle(t, dayKey, muscleKey, m => m with
        {
            Exercises = m.Exercises.Select(e => e.Key == exKey ? e with { Scheme = scheme } : e).ToList()
        });

    public static CourseTree RemoveExercise(CourseTree t, string dayKey, string muscleKey, string exKey) =>
        MapMuscle(t, dayKey, muscleKey, m => m with { Exercises = m.Exercises.Where(e => e.Key != exKey).ToList() });

    public static CourseTree MoveExercise(CourseTree t, string dayKey, string muscleKey, string exKey, int dir) =>
        MapMuscle(t, dayKey, muscleKey, m => m with { Exercises = MoveByKey(m.Exercises, e => e.Key, exKey, dir) });

    [GeneratedRegex(@"\s+")] private static partial Regex Spaces();
    /// <summary>
    /// Accepts x, X, × or * as the separator. Reps are 1–3 digits with an optional range, matching
    /// RepsPattern's shape.
    /// </summary>
    [GeneratedRegex(@"^(\d{1,3})[xX×*](\d{1,3}(?:-\d{1,3})?)$")] private static partial Regex SchemePattern();
    [GeneratedRegex(@"^\d{1,3}(-\d{1,3})?$")] private static partial Regex RepsPattern();
}
