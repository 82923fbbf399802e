/*
 * Tests cover the courses jobs against a TrainingHost built for the legacy or the v2 API. Its
 * Override hook matches API calls by method name and makes them return the given task, with null
 * for every other call. Failures are a faulted task carrying a server error, so expected messages
 * are the localized Error_Server text with 500. Bulk assignment, gym checks on opening, removal,
 * deletion, printing, copying and form validation are checked.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.Training;
using ElmeRo.Core.ViewModels.Training;

namespace ElmeRo.Core.Tests.Training;

/// <summary>The rules and error paths the courses jobs rest on.</summary>
public class CourseRulesTests
{
    private static Task<T> Fails<T>() => Task.FromException<T>(new ApiException(ApiErrorKind.Server, 500));

    [Fact]
    public async Task A_legacy_assign_skips_repeats_the_own_player_and_failed_copies_but_goes_on()
    {
        // 104 is the third create call, after 102 and the failed 103, so its day-muscle step fails
        // and leaves a partial course.
        var h = new TrainingHost(v2: false);
        h.Override = (name, args) => name switch
        {
            "CreateCourseAsync" when ((LegacyCourseBody)args[0]!).PlayerId == 103 => Fails<int>(),
            "AddDayMuscleAsync" when h.Count("CreateCourseAsync") == 3 => Fails<int>(),
            _ => null,
        };
        var progress = new List<(int, int)>();

        var result = await h.Service.AssignAsync(1, [102, 102, 101, 103, 104], false, null, null, new InlineProgress(progress.Add));

        // 102 is created as course 1, its repeat is skipped, and 101 is reported as the course's
        // own player.
        Assert.Equal([(102, 1)], result.Created.Select(c => (c.PlayerId, c.CourseId)));
        Assert.Equal([(102, "duplicate"), (101, "same_player"), (103, "failed"), (104, "partial")],
            result.Skipped.Select(s => (s.PlayerId, s.Reason)));
        // Four distinct ids give a final report of four done out of four.
        Assert.Equal((4, 4), progress[^1]);
    }

    /// <summary>
    /// Calls back on the reporting thread, unlike Progress&lt;T&gt; which posts through the
    /// captured context, so every report is in the list once AssignAsync completes.
    /// </summary>
    private sealed class InlineProgress(Action<(int, int)> report) : IProgress<(int Done, int Total)>
    {
        public void Report((int Done, int Total) value) => report(value);
    }

    [Theory]
    [InlineData(false, "another-gym", true)]
    [InlineData(false, null, false)]
    [InlineData(true, "another-gym", false)]
    public void Only_legacy_hides_another_gyms_course_as_not_found(bool v2, string? gymId, bool notFound)
    {
        var h = new TrainingHost(v2);
        h.Override = (name, _) => name is "GetCourseAsync" or "GetCourseV2Async"
            ? Task.FromResult(new Course { Id = 1, Title = "X", GymId = gymId })
            : null;

        // Only the legacy host treats a course carrying another gym id as not found; no gym id, or
        // the v2 host, shows it.
        var detail = h.Page.Open(1);

        Assert.Equal(notFound, detail.NotFound);
        Assert.Equal(!notFound, detail.Course is not null);
    }

    [Fact]
    public void A_legacy_removal_that_leaves_the_row_in_place_is_reported()
    {
        var h = new TrainingHost(v2: false);
        // The existence check keeps answering true, so the row still looks present after the
        // delete call.
        h.Override = (name, _) => name == "MuscleTrainingExistsAsync" ? Task.FromResult(true) : null;
        var builder = h.Page.Open(1).Builder;

        builder.Days[0].Muscles[0].Exercises[0].RemoveCommand.Execute(null);

        Assert.Equal(40, h.Last("DeleteMuscleTrainingAsync")[0]);
        Assert.Equal(h.Loc["Tr_errors_notDeleted"], builder.Error);
    }

    [Fact]
    public async Task A_failed_delete_is_still_shown_once_the_list_has_reloaded()
    {
        var h = new TrainingHost(v2: true);
        h.Override = (name, _) => name == "DeleteCourseV2Async" ? Fails<int>() : null;
        await h.Page.LoadAsync();

        await h.Page.DeleteAsync(h.Page.Rows[0]);

        // One load plus one reload after the failed delete; the error must survive that reload.
        Assert.Equal(2, h.Count("GetCoursesV2Async"));
        Assert.Equal(h.Loc.Format("Error_Server", 500), h.Page.Error);
    }

    [Fact]
    public async Task A_legacy_print_whose_statement_fails_to_load_prints_nothing_and_shows_the_error()
    {
        var h = new TrainingHost(v2: false);
        h.Override = (name, _) => name == "GetFullCourseAsync" ? Fails<FullCourse>() : null;
        var detail = h.Page.Open(1);

        await detail.PrintAsync();

        Assert.Empty(h.Docs.Printed);
        Assert.Equal(h.Loc.Format("Error_Server", 500), detail.Error);
    }

    [Fact]
    public async Task A_legacy_copy_that_stops_part_way_opens_the_partial_course_with_an_error()
    {
        var h = new TrainingHost(v2: false);
        h.Override = (name, _) => name == "AddMuscleTrainingAsync" ? Fails<int>() : null;
        await h.Page.LoadAsync();
        h.Page.Copy(h.Page.Rows[0]);
        var copy = (CopyCourseViewModel)h.Page.Panel!;
        // Picks the second search result as the target player.
        copy.Player.Selected = copy.Player.Results[1];

        await copy.SubmitAsync();

        var detail = Assert.IsType<CourseDetailViewModel>(h.Page.Panel);
        Assert.Equal(h.Loc["Tr_copy_partial"], detail.Error);
        Assert.Null(h.Page.Notice);
    }

    [Theory]
    [InlineData(" ", 5, false, "", "", "", "title")]
    [InlineData("T", null, false, "", "", "", "player")]
    [InlineData("T", null, true, "", "", "", null)]
    [InlineData("T", 5, false, "1,200", "", "", null)]
    [InlineData("T", 5, false, "12.5.1", "", "", "price")]
    [InlineData("T", 5, false, "", "2026-02-01", "2026-01-31", "endsOn")]
    public void The_course_form_checks_title_player_price_and_period(string title, int? player, bool template,
        string price, string starts, string ends, string? field)
    {
        var errors = new CourseFormValues(title, player, Price: price, IsTemplate: template, StartsOn: starts, EndsOn: ends).Validate();
        // Each case yields at most one error key: "1,200" passes as a price, "12.5.1" does not,
        // and a start after the end is reported on endsOn.
        Assert.Equal(field is null ? [] : [field], errors.Keys);
    }

    /// <summary>
    /// Halves round to even, so 2.5 gives 2 and 3.5 gives 4; a price written with a space inside is
    /// read as 25000.
    /// </summary>
    [Theory]
    [InlineData("2.5", 2L)]
    [InlineData("3.5", 4L)]
    [InlineData("25 000", 25000L)]
    public void A_v2_price_is_sent_as_a_rounded_whole_number(string price, long sent)
        => Assert.Equal(sent, new CourseFormValues("T", 5, Price: price).ToV2().Price);
}
