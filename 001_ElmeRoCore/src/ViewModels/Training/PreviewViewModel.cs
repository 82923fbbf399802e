/*
 * Builds a read-only preview of a course tree for display. The constructor takes summary counts
 * from CourseTreeOps.Stats and flattens each day, its muscle groups and their exercises into
 * nested records that hold ready-made strings. Numbers are rendered with the invariant culture,
 * missing day and muscle names fall back to "#" plus the Id, and each exercise gets its badge
 * strings from BadgesOf. Tree, Stats and Days are set once in the constructor and have no setters.
 */
using ElmeRo.Core.Localization;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.ViewModels.Training;

/// <summary>
/// 以不可变快照形式展示一份课程树的预览数据。
/// </summary>
public sealed class PreviewViewModel
{
    /// <summary>
    /// 用已装载好的课程树构建预览。
    /// </summary>
    /// <param name="tree">
    /// 待预览的课程树。
    /// </param>
    /// <param name="loc">
    /// 译文。
    /// </param>
    public PreviewViewModel(CourseTree tree, ILocalizer loc)
    {
        this.Tree = tree;

        var stats = CourseTreeOps.Stats(tree);

        // The three stat cells are always in this order: days, muscle groups, exercises.
        this.Stats =
        [
            new PreviewStat(loc["Nav_days"], Num(stats.Days)),
            new PreviewStat(loc["Nav_muscles"], Num(stats.Muscles)),
            new PreviewStat(loc["Nav_trainings"], Num(stats.Exercises)),
        ];

        // A day's Number comes from its position in tree.Days (index plus one), not from its Id,
        // so the third day shows "3" whatever its Id; a day with no name shows "#" plus its Id,
        // for example "#42". The ToList calls build each level at once, so later reads do not run
        // these Select lambdas again.
        this.Days = tree.Days.Select(
            (d, i) => new PreviewDay(
                    Number: Num(i + 1),
                    Name: d.Day.Name ?? $"#{Num(d.Day.Id)}",
                    Muscles: d.Muscles.Select(
                        m => new PreviewMuscle(
                                Name: m.Muscle.Name ?? $"#{Num(m.Muscle.Id)}",
                                CountText: TrainingText.Plural(loc, "Tr_builder_trainingsCount", m.Exercises.Count),
                                Exercises: m.Exercises.Select(
                                        e => new PreviewExercise(
                                                Name: e.Training.Name ?? "—",
                                                ImageUrl: e.Training.ImageUrl,
                                                Badges: BadgesOf(e, loc),
                                                Notes: TrainingText.Optional(e.Scheme.Notes)))
                                    .ToList()))
                    .ToList())).ToList();
    }

    /// <summary>
    /// 已装载好的课程树。
    /// </summary>
    public CourseTree Tree
    {
        get;
    }

    /// <summary>
    /// 标题下方的统计面板（天 / 动作群 / 训练动作数）。
    /// </summary>
    public IReadOnlyList<PreviewStat> Stats
    {
        get;
    }

    /// <summary>
    /// 按顺序排列的日。
    /// </summary>
    public IReadOnlyList<PreviewDay> Days
    {
        get;
    }

    /// <summary>
    /// 是否没有任何一天（也即课程树为空）。
    /// </summary>
    public bool IsEmpty => this.Days.Count == 0;

    /// <summary>
    /// The invariant culture keeps the text the same whatever the current thread culture is.
    /// </summary>
    private static string Num(int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>胶囊：方案标签 + 「休息 n秒」+ 「n kg」+ 节奏。</summary>
    public static IReadOnlyList<string> BadgesOf(TreeExercise ex, ILocalizer loc)
    {
        var b = new List<string>();

        // Badges are added in a fixed order of scheme label, rest, weight and tempo, and each one
        // only when its value is present, so an exercise with none of them gets an empty list.
        if (CourseTreeOps.SchemeLabel(ex) is { } scheme)
        {
            b.Add(scheme);
        }

        if (ex.Scheme.RestSeconds is { } rest)
        {
            b.Add(loc.Format("Tr_builder_restShort", rest));
        }

        if (ex.Scheme.WeightKg is { } w)
        {
            // The "0.##" format drops trailing zeros and keeps at most two decimals, so 20.0
            // becomes "20", 12.5 stays "12.5" and 7.456 becomes "7.46".
            b.Add(loc.Format("Tr_builder_weightShort", w.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));
        }

        // Tempo goes through TrainingText.Optional, the same helper used for Notes, and a null
        // result adds no badge.
        if (TrainingText.Optional(ex.Scheme.Tempo) is { } tempo)
        {
            b.Add(tempo);
        }

        return b;
    }
}

/// <summary>预览模型的一行训练动作：参考图片 + 名称 + 方案参数胶囊 + 备注行。</summary>
/// <param name="Name">训练名称，或"—"。</param>
/// <param name="ImageUrl">参考图片。</param>
/// <param name="Badges">胶囊，如 <c>4 圈</c>、<c>休息 45秒</c>、<c>21-21-21</c>。</param>
/// <param name="Notes">方案的备注；<see langword="null"/> 则不放一行。</param>
public sealed record PreviewExercise(
    string Name,
    string? ImageUrl,
    IReadOnlyList<string> Badges,
    string? Notes);

/// <summary>预览模型里的一个动作群。</summary>
/// <param name="Name">动作群名称。</param>
/// <param name="CountText">「{0}个训练动作」这样已换算完成的字。</param>
/// <param name="Exercises">按序排列的训练动作。</param>
public sealed record PreviewMuscle(
    string Name,
    string CountText,
    IReadOnlyList<PreviewExercise> Exercises)
{
    /// <summary>是否没有任何一个训练动作。</summary>
    public bool IsEmpty => this.Exercises.Count == 0;
}

/// <summary>预览模型里的一天。<see cref="Number"/> 为该天在课程树中的次序（从 1 起）。</summary>
/// <param name="Number">序号，如 <c>1</c>。</param>
/// <param name="Name">该天名称；缺省时为「#Id」。</param>
/// <param name="Muscles">该天的动作群，按序。</param>
public sealed record PreviewDay(
    string Number,
    string Name,
    IReadOnlyList<PreviewMuscle> Muscles)
{
    /// <summary>该天是否没有任何一个动作群。</summary>
    public bool IsEmpty => this.Muscles.Count == 0;
}

/// <summary>标题下方统计面板的一个格子。</summary>
/// <param name="Label">面板标籤，如「天」。</param>
/// <param name="Value">要显示的数值字面。</param>
public sealed record PreviewStat(string Label, string Value);
