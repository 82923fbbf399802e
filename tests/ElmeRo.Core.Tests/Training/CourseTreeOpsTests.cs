/*
 * Unit tests for CourseTreeOps, the functions behind the course builder. They cover parsing and
 * formatting set-and-rep schemes, range-checking scheme fields, loading trees from v2 rows or
 * legacy links, and editing trees. Same compares trees by payload, so renames do not count as
 * edits while moves, removals and additions do.
 */
using ElmeRo.Core.Training;

namespace ElmeRo.Core.Tests.Training;

public class CourseTreeOpsTests
{
    /// <summary>
    /// Separators x, × and * are accepted, along with spaces and Arabic-Indic digits; a set count
    /// of 1000, a missing rep part or null all give nulls for both values.
    /// </summary>
    [Theory]
    [InlineData("3 x 8-12", 3, "8-12")]
    [InlineData("٣×١٠", 3, "10")]
    [InlineData("4*12", 4, "12")]
    [InlineData("1000x5", null, null)]
    [InlineData("4x", null, null)]
    [InlineData(null, null, null)]
    public void Push_numbers_parse_into_sets_and_reps(string? numbers, int? sets, string? reps)
        => Assert.Equal((sets, reps), CourseTreeOps.ParseScheme(numbers));

    /// <summary>
    /// Formatting puts spaces around ×. Blank reps give the sets alone, and zero sets give the reps
    /// alone.
    /// </summary>
    [Theory]
    [InlineData(3, "10", "3 × 10")]
    [InlineData(3, " ", "3")]
    [InlineData(0, "10", "10")]
    [InlineData(null, null, null)]
    public void Schemes_format_back_to_what_parses(int? sets, string? reps, string? expected)
    {
        Assert.Equal(expected, CourseTreeOps.FormatScheme(sets, reps));
        // Only complete schemes are required to round-trip through ParseScheme.
        if (sets > 0 && !string.IsNullOrWhiteSpace(reps)) Assert.Equal((sets, reps), CourseTreeOps.ParseScheme(expected));
    }

    [Fact]
    public void An_exercise_without_its_own_scheme_is_labelled_from_its_push()
    {
        var training = new TreeTraining(1, "Bench");
        // An empty scheme falls back to the push's numbers as written, while a scheme of the
        // exercise's own takes precedence over the push.
        Assert.Equal("4×12", CourseTreeOps.SchemeLabel(new TreeExercise(1, "e1", training, ExerciseScheme.Empty, new PushRef { Id = 1, Numbers = "4×12" })));
        Assert.Equal("3 × 10", CourseTreeOps.SchemeLabel(new TreeExercise(1, "e1", training, new ExerciseScheme(3, "10"), new PushRef { Numbers = "4×12" })));
    }

    /// <summary>
    /// Each row breaks one field at its limit and expects only that field's key. Sets of 0 and 100
    /// fail while 99 passes, a rest of 3601 fails while 3600 passes, a negative weight fails, and a
    /// 21-character tempo fails.
    /// </summary>
    [Theory]
    [InlineData(0, null, null, null, null, "sets")]
    [InlineData(100, null, null, null, null, "sets")]
    [InlineData(null, "8-x", null, null, null, "reps")]
    [InlineData(null, null, 3601, null, null, "rest")]
    [InlineData(null, null, null, -1.0, null, "weight")]
    [InlineData(null, null, null, null, "123456789012345678901", "tempo")]
    [InlineData(99, " ٨-١٢ ", 3600, 9999.0, "3-1-1", null)]
    public void Scheme_fields_are_range_checked(int? sets, string? reps, int? rest, double? kg, string? tempo, string? field)
    {
        var errors = CourseTreeOps.SchemeErrors(new ExerciseScheme(sets, reps, rest, (decimal?)kg, tempo));
        Assert.Equal(field is null ? [] : [field], errors.Keys);
    }

    /// <summary>
    /// The days are listed out of position order and exercise 21 comes before 20, so loading has to
    /// sort.
    /// </summary>
    private static CourseTree Sample() => CourseTreeOps.FromV2(new V2Tree
    {
        Days =
        [
            new V2Day { Id = 2, Day = new IdName { Id = 2, Name = "Sun" }, Position = 1 },
            new V2Day
            {
                Id = 1, Day = new IdName { Id = 1, Name = "Sat" }, Position = 0,
                Muscles =
                [
                    new V2Muscle
                    {
                        Id = 10, Muscle = new IdName { Id = 5, Name = "Chest" },
                        Exercises =
                        [
                            new V2Exercise { Id = 21, Training = new LibraryItem { Id = 8 }, Position = 1 },
                            new V2Exercise { Id = 20, Training = new LibraryItem { Id = 7 }, Position = 0, Sets = 3 },
                        ],
                    },
                ],
            },
        ],
    });

    [Fact]
    public void A_v2_tree_loads_in_position_order_with_keys_from_row_ids()
    {
        var tree = Sample();
        // Keys are cd plus the day row id and mt plus the exercise row id; Stats counts two days,
        // one muscle and two exercises.
        Assert.Equal(["cd1", "cd2"], tree.Days.Select(d => d.Key));
        Assert.Equal(["mt20", "mt21"], tree.Days[0].Muscles[0].Exercises.Select(e => e.Key));
        Assert.Equal(new TreeStats(2, 1, 2), CourseTreeOps.Stats(tree));
    }

    [Fact]
    public void Rows_without_a_position_load_after_the_positioned_ones()
    {
        var tree = CourseTreeOps.FromV2(new V2Tree
        {
            Days =
            [
                new V2Day { Id = 1 },
                new V2Day { Id = 2, Position = 1 },
                new V2Day { Id = 3 },
                new V2Day { Id = 4, Position = 0 },
            ],
        });
        // Positioned rows come first, by position, then unpositioned ones in input order: 4, 2,
        // then 1, 3.
        Assert.Equal([4, 2, 1, 3], tree.Days.Select(d => d.Id));
    }

    [Fact]
    public void Legacy_links_take_their_scheme_from_the_push_and_sort_exercises_by_id()
    {
        // The callback supplies each day's muscles: here, one muscle with two trainings, and only
        // the second carries a push.
        var tree = CourseTreeOps.FromLinks([new CourseDayLink { Id = 4, Day = new IdName { Id = 1, Name = "Sat" } }], _ =>
        [
            new DayMuscleLink
            {
                Id = 9, Muscle = new IdName { Id = 5, Name = "Chest" },
                Trainings =
                [
                    new MuscleTrainingLink { Id = 31, Training = new LibraryItem { Id = 8 } },
                    new MuscleTrainingLink { Id = 30, Training = new LibraryItem { Id = 7 }, Push = new PushRef { Id = 2, Numbers = "4x12" } },
                ],
            },
        ]);
        var exercises = tree.Days[0].Muscles[0].Exercises;
        // Exercises sort by link id, and 4x12 on the push becomes a scheme of 4 sets of 12.
        Assert.Equal([30, 31], exercises.Select(e => e.Id));
        Assert.Equal(new ExerciseScheme(4, "12"), exercises[0].Scheme);
        Assert.Equal(ExerciseScheme.Empty, exercises[1].Scheme);
    }

    [Fact]
    public void Edits_change_the_payload_but_names_do_not()
    {
        var tree = Sample();
        var renamed = new CourseTree([tree.Days[0] with { Day = tree.Days[0].Day with { Name = "Other" } }, tree.Days[1]]);
        // Same ignores names, so a renamed day compares equal.
        Assert.True(CourseTreeOps.Same(tree, renamed));

        var moved = CourseTreeOps.MoveDay(tree, "cd1", +1);
        Assert.False(CourseTreeOps.Same(tree, moved));
        Assert.Equal(["cd2", "cd1"], moved.Days.Select(d => d.Key));
        // Moving the first day up changes nothing and returns the same Days list.
        Assert.Same(tree.Days, CourseTreeOps.MoveDay(tree, "cd1", -1).Days);

        // Muscle keys are dm plus the muscle row id.
        var removed = CourseTreeOps.RemoveExercise(tree, "cd1", "dm10", "mt20");
        Assert.Equal(["mt21"], removed.Days[0].Muscles[0].Exercises.Select(e => e.Key));
        var added = CourseTreeOps.AddMuscle(tree, "cd2", new TreeRef(6, "Back"));
        // A muscle added in the editor has no row id and a key starting with n.
        Assert.Null(added.Days[1].Muscles[0].Id);
        Assert.StartsWith("n", added.Days[1].Muscles[0].Key);
    }
}
