/*
 * Exercises the course list page, and the detail, builder, assign, form and copy panels it opens,
 * for each API flavor. Each test builds a TrainingHost for v2 or legacy and acts through the page
 * as the shell would. It then checks the API calls recorded by method name and arguments, the
 * confirmations asked, and the resulting rows, panels and notices. Confirm.Answer is flipped
 * mid-test to show that deleting and closing with unsaved edits wait on the user's answer.
 */
using ElmeRo.Core.Training;
using ElmeRo.Core.ViewModels.Training;

namespace ElmeRo.Core.Tests.Training;

/// <summary>The courses jobs, driven through the course list page as the shell opens it.</summary>
public class CourseJobTests
{
    [Fact]
    public async Task The_v2_list_loads_by_tab_archives_and_deletes_only_once_confirmed()
    {
        var h = new TrainingHost(v2: true);
        var page = h.Page;
        await page.LoadAsync();
        // v2 shows these three tabs in this order, and the first load lists four rows.
        Assert.Equal([CourseTab.Programs, CourseTab.Templates, CourseTab.Archived], page.Tabs.Select(t => t.Tab));
        Assert.Equal(4, page.Rows.Count);
        Assert.True(page.HasWithoutCourse);

        // Tabs[1] is Templates, so the query sent asks for templates and course 5 is the one row
        // shown.
        await page.SelectTabAsync(page.Tabs[1]);
        Assert.Equal(true, ((V2CourseQuery)h.Last("GetCoursesV2Async")[0]).IsTemplate);
        Assert.Equal([5], page.Rows.Select(r => r.Course.Id));

        await page.ToggleArchiveAsync(page.Rows[0]);
        // The first two arguments are the course id and the new archived state.
        Assert.Equal([5, true], h.Last("SetArchivedV2Async")[..2]);

        // A declined confirmation must leave the delete unsent; the count of two confirmations
        // below covers both attempts.
        h.Confirm.Answer = false;
        await page.DeleteAsync(page.Rows[0]);
        Assert.Equal(0, h.Count("DeleteCourseV2Async"));
        h.Confirm.Answer = true;
        await page.DeleteAsync(page.Rows[0]);
        Assert.Equal(5, h.Last("DeleteCourseV2Async")[0]);
        Assert.Equal(2, h.Confirm.Asked.Count);
        Assert.Equal(h.Loc["Tr_Common_deleted"], page.Notice);
    }

    [Fact]
    public async Task The_legacy_list_searches_and_has_no_tabs_archive_or_delete()
    {
        var h = new TrainingHost(v2: false);
        var page = h.Page;
        page.Search = "قوة";
        // Legacy sends the search text as the third argument of its gym courses call.
        await page.ApplySearchAsync();
        Assert.Empty(page.Tabs);
        Assert.Equal("قوة", h.Last("GetMyGymCoursesAsync")[2]);
        Assert.Equal(["قوة 12 أسبوع"], page.Rows.Select(r => r.Title));

        // Both actions do nothing on legacy: no confirmation is asked and no v2 call is made.
        await page.ToggleArchiveAsync(page.Rows[0]);
        await page.DeleteAsync(page.Rows[0]);
        Assert.Empty(h.Confirm.Asked);
        Assert.DoesNotContain(h.Calls, c => c.Name is "SetArchivedV2Async" or "DeleteCourseV2Async");
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Opening_a_course_shows_its_header_builder_and_preview(bool v2)
    {
        var h = new TrainingHost(v2);
        // Open returns the detail without awaiting and makes it the page's panel.
        var detail = h.Page.Open(1);
        Assert.Same(detail, h.Page.Panel);
        Assert.Equal("قوة 12 أسبوع", detail.Title);
        Assert.Contains(detail.Info, i => i.Value == "مصطفى كريم");
        Assert.Equal(3, detail.Builder.Days.Count);
        // Only the v2 builder edits a draft that needs an explicit save.
        Assert.Equal(v2, detail.Builder.IsDraft);

        detail.SelectTabCommand.Execute("preview");
        Assert.Equal(["السبت", "الأحد", "الاثنين"], detail.Preview!.Days.Select(d => d.Name));
        // Legacy reads the statement from the full course; v2 shows the builder's saved tree.
        Assert.Equal(v2 ? 0 : 1, h.Count("GetFullCourseAsync"));
    }

    [Fact]
    public async Task The_v2_builder_edits_a_draft_then_saves_or_discards_it()
    {
        var h = new TrainingHost(v2: true);
        var detail = h.Page.Open(1);
        var builder = detail.Builder;
        // Moving the second day up swaps the first two days and marks the detail as changed.
        builder.Days[1].MoveUpCommand.Execute(null);
        Assert.Equal(["الأحد", "السبت", "الاثنين"], builder.Days.Select(d => d.Name));
        Assert.True(detail.HasUnsavedChanges);

        builder.Days[0].Muscles[0].AddExerciseCommand.Execute(null);
        var picker = Assert.IsType<ExercisePickerViewModel>(detail.Dialog);
        // Trainings 13 and 14 are not offered. Picking 15 and submitting closes the dialog and
        // grows the muscle from two exercises to three.
        Assert.DoesNotContain(picker.Results, r => r.Item.Id is 13 or 14);
        picker.Results.First(r => r.Item.Id == 15).IsPicked = true;
        picker.Submit();
        Assert.Null(detail.Dialog);
        Assert.Equal(3, builder.Days[0].Muscles[0].Exercises.Count);

        // With unsaved changes and a declined confirmation, closing keeps the detail open.
        h.Confirm.Answer = false;
        h.Page.ClosePanel();
        Assert.Same(detail, h.Page.Panel);

        await builder.SaveAsync();
        var payload = (TreePayload)h.Last("SaveTreeV2Async")[1];
        // The payload carries the day ids in the edited order; the new exercise has no row id and
        // the default scheme of 4 sets of 10-12.
        Assert.Equal([2, 1, 3], payload.Days.Select(d => d.DayId));
        var added = payload.Days[0].Muscles[0].Exercises[2];
        Assert.Equal((null, 15, 4, "10-12"), (added.Id, added.TrainingId, added.Sets, added.Reps));
        Assert.Equal(h.Loc["Tr_builder_saved"], builder.Notice);
        Assert.False(builder.HasChanges);

        // Discard throws away the move made after the save.
        builder.Days[2].MoveUpCommand.Execute(null);
        builder.Discard();
        Assert.False(builder.HasChanges);
        Assert.Equal(["السبت", "الأحد", "الاثنين"], builder.Days.Select(d => d.Name));
    }

    [Fact]
    public async Task The_legacy_builder_writes_each_change_and_reuses_a_matching_push()
    {
        var h = new TrainingHost(v2: false);
        var builder = h.Page.Open(1).Builder;
        // Legacy days cannot be reordered.
        Assert.False(builder.Days[0].CanMove);

        builder.SelectedDay = builder.DayOptions.Single(d => d.Id == 4);
        await builder.AddDayAsync();
        // Adding day option 4 to course 1 is written at once, with no save step.
        Assert.Equal([1, 4], h.Last("AddCourseDayAsync")[..2]);

        // Removing a muscle asks once, deletes link 30 and then checks whether link 30 still
        // exists.
        builder.Days[0].Muscles[0].RemoveCommand.Execute(null);
        Assert.Single(h.Confirm.Asked);
        Assert.Equal(30, h.Last("DeleteDayMuscleAsync")[0]);
        Assert.Equal(30, h.Last("DayMuscleExistsAsync")[0]);

        builder.Days[0].Muscles[0].AddExerciseCommand.Execute(null);
        var detail = (CourseDetailViewModel)h.Page.Panel!;
        var add = Assert.IsType<AddExerciseViewModel>(detail.Dialog);
        add.SelectedTraining = add.Trainings.First(t => t.Id == 12);
        // The padded Arabic-Indic digits read as 4 sets of 12. The link is added with 1 as its
        // third argument and CreatePushAsync is never called, which is how the push reuse shows.
        add.Numbers = " ٤×١٢ ";
        await add.SubmitAsync();
        Assert.Equal([30, 12, 1], h.Last("AddMuscleTrainingAsync")[..3]);
        Assert.Equal(0, h.Count("CreatePushAsync"));
        Assert.Null(detail.Dialog);
    }

    [Theory]
    [InlineData(true, "Tr_assign_reasons_hasCourse")]
    [InlineData(false, "Tr_assign_reasons_samePlayer")]
    public async Task Assigning_a_course_reports_what_was_created_and_who_was_skipped(bool v2, string reason)
    {
        var h = new TrainingHost(v2);
        await h.Page.LoadAsync();
        h.Page.Assign(h.Page.Rows[0]);
        var assign = Assert.IsType<AssignCourseViewModel>(h.Page.Panel);
        // Submitting with nobody picked sets the players error.
        await assign.SubmitAsync();
        Assert.Equal(h.Loc["Tr_errors_playerRequired"], assign.PlayersError);

        assign.Players.SearchText = "ي";
        // The first two search results are picked, and picking clears the error.
        foreach (var p in assign.Players.Results.Take(2).ToList()) assign.Players.Pick(p);
        Assert.Null(assign.PlayersError);
        await assign.SubmitAsync();

        // Of the two picked players, one course is created and one player is skipped. The reason
        // key depends on flavor: an existing course on v2, the same player on legacy.
        Assert.Equal(h.Loc.Format("Tr_assign_done", 1), assign.ResultText);
        Assert.Equal([new SkippedRow("مصطفى كريم", h.Loc[reason])], assign.Skipped);
        // v2 assigns every picked id in one call; on legacy, the last course created is for player
        // 102.
        if (v2) Assert.Equal([101, 102], (IReadOnlyList<int>)h.Last("AssignCourseV2Async")[1]);
        else Assert.Equal(102, ((LegacyCourseBody)h.Last("CreateCourseAsync")[0]).PlayerId);
        // The assign panel stays open to show the result.
        Assert.Same(assign, h.Page.Panel);
    }

    [Fact]
    public async Task Adding_a_v2_template_needs_a_title_but_no_player_and_opens_it()
    {
        var h = new TrainingHost(v2: true);
        // Adding from the Templates tab opens a template form, which hides the player field.
        await h.Page.SelectTabAsync(h.Page.Tabs[1]);
        h.Page.Add();
        var form = Assert.IsType<CourseFormViewModel>(h.Page.Panel);
        Assert.False(form.ShowPlayer);
        await form.SaveAsync();
        // An empty title reports the required error, formatted with the 255-character limit.
        Assert.Equal(h.Loc.Format("Tr_errors_titleRequired", 255), form.TitleError);

        // The title is trimmed and the grouping space in the price is dropped, giving 25000.
        form.Title = " Bulk ";
        form.Price = "25 000";
        await form.SaveAsync();
        var body = (V2CourseBody)h.Last("CreateCourseV2Async")[0];
        Assert.Equal(("Bulk", true, (int?)null, 25000L), (body.Title, body.IsTemplate, body.PlayerId, body.Price));
        // Saving opens the new course, id 1, in a detail panel.
        Assert.Equal(1, Assert.IsType<CourseDetailViewModel>(h.Page.Panel).CourseId);
    }

    [Fact]
    public async Task Adding_a_legacy_course_needs_a_player()
    {
        var h = new TrainingHost(v2: false);
        h.Page.Add();
        var form = Assert.IsType<CourseFormViewModel>(h.Page.Panel);
        form.Title = "Cut";
        await form.SaveAsync();
        // A legacy course belongs to a player, so a title alone is refused.
        Assert.Equal(h.Loc["Tr_errors_playerRequired"], form.PlayerError);

        form.Player.Selected = form.Player.Results.Single(p => p.Id == 103);
        await form.SaveAsync();
        var body = (LegacyCourseBody)h.Last("CreateCourseAsync")[0];
        // A price left empty goes out as the string 0.
        Assert.Equal(("Cut", 103, "0"), (body.Title, body.PlayerId, body.Price));
        Assert.IsType<CourseDetailViewModel>(h.Page.Panel);
    }

    [Fact]
    public async Task Copying_on_legacy_rebuilds_the_tree_for_the_picked_player()
    {
        var h = new TrainingHost(v2: false);
        await h.Page.LoadAsync();
        h.Page.Copy(h.Page.Rows[0]);
        var copy = Assert.IsType<CopyCourseViewModel>(h.Page.Panel);
        // The copy is titled with a (copy) suffix.
        Assert.Equal("قوة 12 أسبوع (copy)", copy.Title);
        copy.AsTemplate = true; // v2 only: legacy still needs a player
        await copy.SubmitAsync();
        Assert.NotNull(copy.PlayerError);

        copy.Player.Selected = copy.Player.Results.Single(p => p.Id == 102);
        await copy.SubmitAsync();
        Assert.Equal(102, ((LegacyCourseBody)h.Last("CreateCourseAsync")[0]).PlayerId);
        // Legacy has no server copy, so the source tree is rebuilt call by call: three days, three
        // muscles and five exercises.
        Assert.Equal((3, 3, 5), (h.Count("AddCourseDayAsync"), h.Count("AddDayMuscleAsync"), h.Count("AddMuscleTrainingAsync")));
        Assert.Equal(h.Loc["Tr_copy_done"], Assert.IsType<CourseDetailViewModel>(h.Page.Panel).Notice);
    }

    [Fact]
    public async Task Copying_on_v2_as_a_template_is_one_server_copy()
    {
        var h = new TrainingHost(v2: true);
        var detail = h.Page.Open(1);
        detail.CopyCommand.Execute(null);
        var copy = Assert.IsType<CopyCourseViewModel>(detail.Dialog);
        copy.AsTemplate = true;
        await copy.SubmitAsync();
        // One call carries the source id, the new title, the template flag and no player.
        Assert.Equal(new object?[] { 1, "قوة 12 أسبوع (copy)", true, null }, h.Last("CopyCourseV2Async")[..4]);
        // The copy's detail replaces the original in the panel.
        Assert.NotSame(detail, h.Page.Panel);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Printing_a_course_hands_its_sheet_to_the_printer(bool v2)
    {
        var h = new TrainingHost(v2);
        var detail = h.Page.Open(1);
        await detail.PrintAsync();
        var sheet = Assert.Single(h.Docs.Printed);
        Assert.Equal(("قوة 12 أسبوع", "نادي النخبة", 3), (sheet.Title, sheet.Gym, sheet.Days.Count));
        Assert.Equal("ضغط بنش مستوي بالبار", sheet.Days[0].Rows[0].Exercise);

        await detail.DownloadPdfAsync();
        // Only v2 opens a downloaded file, named after the course id; legacy opens none.
        Assert.Equal(v2 ? "course-1.pdf" : null, h.Docs.Opened.SingleOrDefault());
    }
}
