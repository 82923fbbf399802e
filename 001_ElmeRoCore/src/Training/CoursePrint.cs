using System.Globalization;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.Training;

/// <summary>
/// A printable course sheet: title, gym, meta lines, details, column headers
/// and the days with their rows, laid out left-to-right or right-to-left.
/// </summary>
public sealed record CoursePrintSheet(
    string Title, string? Gym, IReadOnlyList<(string Label, string Value)> Meta,
    string? Details, IReadOnlyList<string> Headers, IReadOnlyList<PrintDay> Days,
    string? EmptyText, string? Footer, bool RightToLeft)
{
    /// <summary>
    /// Build a printable sheet from a course and its tree. With no tree the sheet
    /// has no days and carries an empty text instead; a day without muscles gets
    /// a placeholder row.
    /// </summary>
    public static CoursePrintSheet Build(Course course, CourseTree? tree, string? gymName, ILocalizer loc)
    {
        // The player line falls back to the template label when there is no player on a template,
        // and to a dash otherwise; the coach line always shows.
        var meta = new List<(string Label, string Value)>
        {
            (loc["Tr_fields_player"], course.Player?.Name ?? (course.IsTemplate ? loc["Tr_courses_template"] : "—")),
            (loc["Tr_fields_captain"], course.Captain?.Name ?? "—"),
        };
        if (!string.IsNullOrWhiteSpace(course.Weight))
            meta.Add((loc["Tr_fields_weight"], course.Weight));
        // The price is only parsed once HasPrice accepts it, and it is parsed with the invariant
        // culture so a cleaned "12.5" reads the same under any UI language.
        if (TrainingText.HasPrice(course.Price))
            meta.Add((loc["Tr_fields_price"],
                Formatters.Money(decimal.Parse(TrainingText.CleanNumber(course.Price!), CultureInfo.InvariantCulture), loc)));
        // A single dash stands in for the missing end, so a course with only a start prints as
        // "start → —".
        if (!string.IsNullOrEmpty(course.StartsOn) || !string.IsNullOrEmpty(course.EndsOn))
            meta.Add((loc["Tr_fields_period"], (course.StartsOn ?? "—") + " → " + (course.EndsOn ?? "—")));
        meta.Add((loc["Tr_fields_createdAt"], TrainingText.FormatApiDate(course.CreatedAt)));

        // With no tree, days stays empty and the sheet gets the no-days text instead.
        var days = (tree?.Days ?? Array.Empty<TreeDay>()).Select((d, i) =>
        {
            // Days are numbered from 1 in list order; an unnamed day shows its id, as in "2. #17".
            var title = (i + 1).ToString(CultureInfo.InvariantCulture) + ". " + (d.Day.Name ?? "#" + d.Day.Id.ToString(CultureInfo.InvariantCulture));
            // A day with no muscles still gets one placeholder row, so it never prints as a bare
            // heading.
            var rows = d.Muscles.Count == 0
                ? new List<PrintRow> { new(null, loc["Tr_builder_noMuscles"], "", "", "", true) }
                : d.Muscles.SelectMany(m => Rows(m, loc)).ToList();
            return new PrintDay(title, rows);
        }).ToList();

        return new CoursePrintSheet(
            string.IsNullOrWhiteSpace(course.Title) ? loc["Tr_builder_untitled"] : course.Title,
            gymName, meta, TrainingText.Optional(course.Details),
            new[]
            {
                loc["Tr_fields_muscle"], loc["Tr_fields_training"], loc["Tr_fields_sets"],
                loc["Tr_fields_restSeconds"], loc["Tr_fields_exerciseNotes"],
            },
            days, days.Count == 0 ? loc["Tr_builder_noDays"] : null,
            loc["Tr_print_footer"], loc.IsRightToLeft);
    }

    private static IEnumerable<PrintRow> Rows(TreeMuscle m, ILocalizer loc)
    {
        var muscle = m.Muscle.Name ?? "#" + m.Muscle.Id.ToString(CultureInfo.InvariantCulture);
        // A muscle with no exercises yields one flagged row naming the muscle, so the group stays
        // visible.
        if (m.Exercises.Count == 0)
        {
            yield return new PrintRow(muscle, loc["Tr_builder_noTrainings"], "", "", "", true);
            yield break;
        }
        for (var e = 0; e < m.Exercises.Count; e++)
        {
            var ex = m.Exercises[e];
            var scheme = CourseTreeOps.SchemeLabel(ex) ?? "—";
            var rest = ex.Scheme.RestSeconds is { } rs ? loc.Format("Tr_builder_restShort", rs) : "";
            // Null parts are dropped before joining, so no stray separators appear; with weight
            // 12.5 and tempo "3-1-1" this gives the weight text, " · ", then "3-1-1".
            var extra = string.Join(" · ", new[]
            {
                ex.Scheme.WeightKg is { } wk ? loc.Format("Tr_builder_weightShort", wk.ToString("0.##", CultureInfo.InvariantCulture)) : null,
                TrainingText.Optional(ex.Scheme.Tempo),
                TrainingText.Optional(ex.Scheme.Notes),
            }.Where(s => s != null));
            // Only the first exercise carries the muscle name and the first-of-muscle flag; the
            // rows after it leave both unset.
            yield return new PrintRow(e == 0 ? muscle : null, ex.Training.Name ?? "—", scheme, rest, extra, e == 0);
        }
    }
}

/// <summary>One day of the printed sheet: its number and name, then its rows.</summary>
public sealed record PrintDay(string Title, IReadOnlyList<PrintRow> Rows);

/// <summary>
/// One row of a printed sheet. <see cref="Muscle"/> is set, and
/// <see cref="FirstOfMuscle"/> true, on the first exercise of a muscle group only —
/// continuing lines of that group leave it empty. Rest is its own field; weight,
/// tempo and notes ride along in Extra.
/// </summary>
public sealed record PrintRow(
    string? Muscle, string Exercise, string Scheme, string Rest, string? Extra, bool FirstOfMuscle);
