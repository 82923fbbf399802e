/*
 * Exercises the players page, its add/edit form and the player detail panel, all built by
 * MembersHarness. The harness supplies the API flavor, the signed-in role, localized strings and a
 * dialog recorder whose answer is fixed per test. Pages load through PlayersAsync, and forms or
 * details appear in page.Panel, which returns to null after a successful save or delete while
 * page.Notice carries the result message. h.Dialogs.Asked lists every confirmation text in order,
 * so tests can check both that a question was asked and what it said.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.ViewModels.Members;

namespace ElmeRo.Core.Tests.Members;

public class PlayersTests
{
    [Fact]
    public async Task The_players_page_lists_members_with_their_status_debt_and_segments()
    {
        var h = new MembersHarness();
        var page = await h.PlayersAsync();

        Assert.True(page.ShowList);
        // The default session sees six view keys in this order; the captain test below shows that
        // "deleted" drops out.
        Assert.Equal(["all", "active", "today", "expired", "debt", "deleted"], page.Views.Select(v => v.Key));
        Assert.Equal(6, page.List.Rows.Count);
        // Rows are taken by position, so the harness data order matters: the first row is active
        // with 30 days left and no debt, and the second ends today.
        var (ali, zainab) = (page.List.Rows[0], page.List.Rows[1]);
        Assert.Equal(h.Loc["Players_Status_active"], ali.Status.Text);
        Assert.Equal(h.Loc.Format("Players_DaysLeft", 30), ali.DaysLeft);
        Assert.False(ali.HasDebt);
        Assert.Equal(h.Loc["Players_Status_endsToday"], zainab.Status.Text);
        // A subscription ending today shows no days-left text at all rather than zero days.
        Assert.Null(zainab.DaysLeft);
        Assert.Equal("15,000 " + h.Loc["Currency"], zainab.Debt);

        // v1 has no listing query on the expired view: search and sort give way to a note.
        await page.SelectViewCommand.ExecuteAsync(page.Views.Single(v => v.Key == "expired"));
        // Switching to the expired view reloads the list to ids 3 and 6 only.
        Assert.Equal([3, 6], page.List.Rows.Select(r => r.Id));
        Assert.True(page.ShowExpiredNote);
        Assert.False(page.List.IsSortableField("name"));
    }

    [Fact]
    public async Task Filters_are_kept_normalised_one_per_field_and_cleared_together()
    {
        var page = await new MembersHarness().PlayersAsync();

        // The phone filter is given Arabic-Indic digits with spaces and must come back as ASCII
        // digits with the spaces gone: " ٠٧٧ ١٢ " becomes "07712".
        page.FilterPhone = " ٠٧٧ ١٢ ";
        page.FilterGender = page.Genders[2];
        // Setting the gender twice keeps only the last choice, so two filtered fields give an
        // active count of two, not three.
        page.FilterGender = page.Genders[1];

        Assert.Equal("07712", page.List.GetFilter("phone"));
        Assert.Equal("Male", page.List.GetFilter("gender"));
        Assert.Equal(2, page.List.ActiveFilterCount);

        page.ClearFiltersCommand.Execute(null);
        Assert.Equal(0, page.List.ActiveFilterCount);
        // Clearing puts the gender back on the very first Genders entry, by reference, and puts
        // the phone on the empty string.
        Assert.Same(page.Genders[0], page.FilterGender);
        Assert.Equal("", page.FilterPhone);
    }

    [Fact]
    public async Task A_role_without_the_players_list_permission_sees_the_no_access_state()
    {
        // A player session lacks the list permission, so the page shows the no-access state with
        // an empty list.
        var page = await new MembersHarness(session: MembersHarness.As("player")).PlayersAsync();

        Assert.True(page.NoAccess);
        Assert.False(page.ShowList);
        Assert.Empty(page.List.Rows);
    }

    [Fact]
    public async Task A_captain_gets_no_trash_view_and_cannot_delete()
    {
        var h = new MembersHarness(session: MembersHarness.As("captain"));
        var page = await h.PlayersAsync();

        Assert.DoesNotContain(page.Views, v => v.Key == "deleted");
        // For a captain, DeleteAsync asks nothing and sets no notice, while removal from the gym
        // is still allowed.
        await page.DeleteAsync(page.List.Rows[0].Member);

        Assert.Empty(h.Dialogs.Asked);
        Assert.Null(page.Notice);
        Assert.True(page.CanRemove);
    }

    [Fact]
    public async Task Adding_a_player_shows_field_errors_on_an_empty_save_then_creates()
    {
        var h = new MembersHarness();
        var page = await h.PlayersAsync();
        page.AddCommand.Execute(null);
        var form = Assert.IsType<PlayerFormViewModel>(page.Panel);

        // Saving an empty form keeps the same form open and fills every required-field error
        // except the start date.
        await form.SaveCommand.ExecuteAsync(null);

        Assert.Equal(h.Loc["Players_V_NameRequired"], form.NameError);
        Assert.Equal(h.Loc["Players_V_PhoneRequired"], form.PhoneError);
        Assert.Equal(h.Loc["Players_V_PasswordMin"], form.PasswordError);
        Assert.Equal(h.Loc["Players_V_CityRequired"], form.CityError);
        Assert.Equal(h.Loc["Players_V_CardRequired"], form.CardError);
        Assert.Null(form.StartError);
        Assert.Same(form, page.Panel);

        // Each card label joins the card name and a localized day count, 30 and 90 here.
        Assert.Equal(["شهري · " + h.Loc.Format("Players_D_days", "30"), "3 أشهر · " + h.Loc.Format("Players_D_days", "90")], form.Cards.Select(c => c.Label));
        form.Name = "Ali";
        // The phone is typed in Arabic-Indic digits, and the save still succeeds with it.
        form.Phone = "٠٧٧٠١٢٣٤٥٦٧";
        form.Password = "secret1";
        form.SelectedCity = form.Cities[0];
        form.SelectedCard = form.Cards[1];
        await form.SaveCommand.ExecuteAsync(null);

        Assert.Null(page.Panel);
        Assert.Equal(h.Loc["Msg_Created"], page.Notice);
    }

    [Fact]
    public async Task Editing_a_player_starts_from_the_member_and_saves()
    {
        var h = new MembersHarness();
        var page = await h.PlayersAsync();
        page.EditCommand.Execute(page.List.Rows[0]);
        var form = Assert.IsType<PlayerFormViewModel>(page.Panel);

        Assert.True(form.IsEditing);
        // The edit form is seeded from the first member's name, gender, city id and birthday.
        Assert.Equal(("علي حسين كاظم", "Male", 1, new DateTime(1998, 4, 12)), (form.Name, form.Gender, form.CityId, form.Birthday));
        // Editing offers no subscription, so Cards stays empty, and an unchanged save still
        // reports Msg_Updated.
        Assert.False(form.WithSubscription);
        Assert.Empty(form.Cards);

        await form.SaveCommand.ExecuteAsync(null);

        Assert.Null(page.Panel);
        Assert.Equal(h.Loc["Msg_Updated"], page.Notice);
    }

    [Fact]
    public async Task The_player_detail_shows_its_permitted_tabs_each_loaded_once()
    {
        var h = new MembersHarness();
        var page = await h.PlayersAsync();
        await page.OpenAsync(page.List.Rows[1].Member);
        var detail = Assert.IsType<PlayerDetailViewModel>(page.Panel);

        Assert.Equal("زينب محمد علي", detail.Name);
        Assert.Equal(["info", "subscriptions", "debts", "weight"], detail.Tabs.Select(t => t.Key));
        // Index 7 of Info is the total-debt line.
        Assert.Equal(h.Loc["Players_D_totalDebt"], detail.Info[7].Label);

        var subscriptions = detail.Tabs[1];
        await detail.SelectTabCommand.ExecuteAsync(subscriptions);
        var rows = detail.Subscriptions;
        Assert.Equal([h.Loc["Players_Status_active"], h.Loc["Players_Status_expired"]], rows.Select(r => r.Status.Text));
        // Selecting the same tab again does not rebuild the list: the same instance comes back.
        await detail.SelectTabCommand.ExecuteAsync(subscriptions);
        Assert.Same(rows, detail.Subscriptions);
        Assert.True(detail.IsSubscriptions);

        await detail.SelectTabCommand.ExecuteAsync(detail.Tabs[2]);
        Assert.Equal("20,000 " + h.Loc["Currency"], detail.DebtTotal);
        // DebtTotal and a row's Original amount are both formatted with thousands separators and
        // the localized currency.
        Assert.Equal("35,000 " + h.Loc["Currency"], detail.DebtRows[0].Original);

        await detail.SelectTabCommand.ExecuteAsync(detail.Tabs[3]);
        // The chart series and the table rows are checked separately, and the first entry of each
        // holds a different weight.
        Assert.Equal(92, detail.WeightSeries[0].Kg);
        Assert.Equal(("2026-11-01", h.Loc.Format("Players_D_kg", "84")), (detail.WeightRows[0].Date, detail.WeightRows[0].Weight));
        Assert.False(detail.Tabs[3].IsEmpty);
    }

    [Fact]
    public async Task On_v2_the_detail_adds_the_invoices_tab_with_totals()
    {
        var h = new MembersHarness(ApiFlavor.V2, MembersHarness.As("dev"));
        var page = await h.PlayersAsync();
        await page.OpenAsync(page.List.Rows[0].Member);
        var detail = Assert.IsType<PlayerDetailViewModel>(page.Panel);

        await detail.SelectTabCommand.ExecuteAsync(detail.Tabs.Single(t => t.Key == "invoices"));

        var iqd = " " + h.Loc["Currency"];
        // A total of 125,000 less 110,000 paid leaves the 15,000 balance, and the partly paid
        // invoice shows the partial status.
        Assert.Equal(("125,000" + iqd, "110,000" + iqd, "15,000" + iqd), (detail.InvoiceTotal, detail.InvoicePaid, detail.InvoiceBalance));
        Assert.Equal(h.Loc["Invoice_Status_partial"], detail.InvoiceRows[0].Status.Text);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Deleting_from_the_detail_asks_first_and_closes_it(bool confirmed)
    {
        // The answer decides what the recorded confirmation dialog returns.
        var h = new MembersHarness(answer: confirmed);
        var page = await h.PlayersAsync();
        await page.OpenAsync(page.List.Rows[0].Member);

        ((PlayerDetailViewModel)page.Panel!).DeleteCommand.Execute(null);

        // The question joins the formatted delete message and a hint with a newline, and it is
        // asked exactly once whichever way the user answers.
        Assert.Equal(h.Loc.Format("Confirm_DeleteMessage", "علي حسين كاظم") + "\n" + h.Loc["Players_DeleteHint"], Assert.Single(h.Dialogs.Asked));
        // A confirmed delete closes the detail and reports Msg_Deleted, while a declined one
        // leaves both the panel and the notice untouched.
        Assert.Equal(confirmed, page.Panel is null);
        Assert.Equal(confirmed ? h.Loc["Msg_Deleted"] : null, page.Notice);
    }

    [Fact]
    public async Task Removing_from_the_gym_and_restoring_from_the_trash_confirm_then_report()
    {
        var h = new MembersHarness();
        var page = await h.PlayersAsync();

        await page.RemoveFromGymCommand.ExecuteAsync(page.List.Rows[2]);
        Assert.Equal(h.Loc["Msg_Removed"], page.Notice);

        await page.SelectViewCommand.ExecuteAsync(page.Views.Single(v => v.Key == "deleted"));
        await page.RestoreCommand.ExecuteAsync(page.Deleted.Rows[0]);

        Assert.Equal(h.Loc["Msg_Restored"], page.Notice);
        // Both actions asked before acting, in order: the removal prompt first and the restore
        // prompt second.
        Assert.Equal([h.Loc.Format("Players_RemoveConfirm", "مصطفى عباس جاسم الموسوي"), h.Loc.Format("Trash_ConfirmRestore", "أحمد جاسم")], h.Dialogs.Asked);
    }
}
