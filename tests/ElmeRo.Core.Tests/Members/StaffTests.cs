/*
 * Covers the staff page, the staff and role forms, the permission picker and the trashed-users
 * page, all built through MembersHarness. The staff page shows its forms in Panel and reports
 * outcomes in Notice. On V2 with a dev session it gains a roles tab, whose RoleFormViewModel edits
 * a permission list grouped by page. Session.Changed is counted to see whether a save re-read the
 * signed-in user, and h.Dialogs.Asked records every confirmation.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.ViewModels.Members;

namespace ElmeRo.Core.Tests.Members;

public class StaffTests
{
    [Fact]
    public async Task The_staff_page_lists_staff_with_role_chips_and_spares_the_signed_in_admin()
    {
        var h = new MembersHarness();
        var staff = await h.StaffAsync();

        Assert.True(staff.ShowList);
        Assert.Equal(["members", "deleted"], staff.Tabs.Select(t => t.Key));
        // Index numbers the rows from 1 in display order.
        Assert.Equal([1, 2, 3], staff.Members.Rows.Select(r => r.Index));
        var self = staff.Members.Rows.Single(r => r.IsSelf);
        // The signed-in admin is id 7 and may edit itself but not delete itself, while staff
        // member 8 may be deleted.
        Assert.Equal((7, true, false), (self.Id, self.CanEdit, self.CanDelete));
        Assert.True(staff.Members.Rows.Single(r => r.Id == 8).CanDelete);
        // Role chips are Badge values, so the label and colour are compared together.
        Assert.Equal(new Badge("Reception", "#12B886"), staff.Members.Rows.Single(r => r.Id == 9).Role);

        await staff.SelectTabCommand.ExecuteAsync(staff.Tabs[1]);
        var gone = Assert.Single(staff.Deleted.Rows);
        await staff.RestoreCommand.ExecuteAsync(gone);
        Assert.Equal(h.Loc["Msg_Restored"], staff.Notice);
    }

    [Fact]
    public async Task A_captain_sees_the_no_access_state()
    {
        var staff = await new MembersHarness(session: MembersHarness.As("captain")).StaffAsync();

        Assert.True(staff.NoAccess);
        Assert.Empty(staff.Members.Rows);
    }

    [Fact]
    public async Task Adding_staff_shows_field_errors_picks_a_photo_and_creates()
    {
        var h = new MembersHarness(files: new OnePhoto());
        var staff = await h.StaffAsync();
        staff.AddCommand.Execute(null);
        var form = Assert.IsType<StaffFormViewModel>(staff.Panel);

        await form.SaveCommand.ExecuteAsync(null);

        // Every required-field message is formatted with the argument 6, the same figure the
        // password-length message takes below.
        Assert.Equal(h.Loc.Format("Staff_E_NameRequired", 6), form.NameError);
        Assert.Equal(h.Loc.Format("Staff_E_PasswordRequired", 6), form.PasswordError);
        Assert.Equal(h.Loc.Format("Staff_E_GenderRequired", 6), form.GenderError);
        // An empty save raises no role error.
        Assert.Null(form.RoleError);

        // With OnePhoto as the file source, picking a photo sets PhotoName to me.png.
        form.PickPhotoCommand.Execute(null);
        Assert.Equal("me.png", form.PhotoName);
        (form.Name, form.Phone, form.Password) = ("Hadi", "07700000001", "secret1");
        form.SelectedCity = form.Cities[1];
        form.SelectedGender = form.Genders[0];
        form.IsAdmin = true;
        await form.SaveCommand.ExecuteAsync(null);

        // Ticking IsAdmin makes the form's kind StaffKind.Admin.
        Assert.Equal(StaffKind.Admin, form.Kind);
        Assert.Null(staff.Panel);
        Assert.Equal(h.Loc["Msg_Created"], staff.Notice);
    }

    [Fact]
    public async Task Changing_ones_own_password_re_reads_the_session_user()
    {
        var h = new MembersHarness();
        var staff = await h.StaffAsync();
        var changes = 0;
        h.Session.Changed += (_, _) => changes++;
        staff.EditCommand.Execute(staff.Members.Rows.Single(r => r.IsSelf));
        var form = Assert.IsType<StaffFormViewModel>(staff.Panel);
        // Editing one's own account locks the role.
        Assert.True(form.IsRoleLocked);

        form.Password = "123";
        await form.SaveCommand.ExecuteAsync(null);
        // "123" is shorter than 6 and is refused with the minimum-length error.
        Assert.Equal(h.Loc.Format("Staff_E_PasswordMin", 6), form.PasswordError);

        form.Password = "newpass1";
        await form.SaveCommand.ExecuteAsync(null);

        // Only the successful save of the signed-in user's own account raises Session.Changed, and
        // it does so once.
        Assert.Equal(1, changes);
        Assert.Equal(h.Loc["Msg_Updated"], staff.Notice);
        Assert.Null(staff.Panel);
    }

    [Fact]
    public async Task An_edit_that_changes_nothing_closes_without_saving()
    {
        var h = new MembersHarness();
        var staff = await h.StaffAsync();
        var changes = 0;
        h.Session.Changed += (_, _) => changes++;
        staff.EditCommand.Execute(staff.Members.Rows.Single(r => r.Id == 8));

        await ((StaffFormViewModel)staff.Panel!).SaveCommand.ExecuteAsync(null);

        // An unchanged form closes with no notice and no session change.
        Assert.Null(staff.Panel);
        Assert.Null(staff.Notice);
        Assert.Equal(0, changes);
    }

    [Fact]
    public async Task On_v2_roles_are_listed_edited_through_the_permission_picker_and_saved()
    {
        var h = new MembersHarness(ApiFlavor.V2, MembersHarness.As("dev"));
        var staff = await h.StaffAsync();

        Assert.Equal(["members", "deleted", "roles"], staff.Tabs.Select(t => t.Key));
        // The role filters start with the empty value for all roles, followed by role ids as
        // strings.
        Assert.Equal(["", "2", "3", "11"], staff.RoleFilters.Select(f => f.Value));
        Assert.All(staff.Roles.Where(r => r.IsSystem), r => Assert.False(r.CanEdit));
        var reception = staff.Roles.Single(r => r.Role.Name == "reception");
        // The custom reception role shows its own label and the built-in role it acts as.
        Assert.Equal(("Reception", h.Loc["Role_captain"]), (reception.Label, reception.ActsAs));

        staff.EditRoleCommand.Execute(reception);
        var form = Assert.IsType<RoleFormViewModel>(staff.Panel);
        Assert.Equal(["create players", "players list", "subscriptions list", "view players"], form.SelectedPermissions);
        var players = form.Pages[0];
        Assert.Equal(["list", "view", "create", "update", "delete", "restore", "remove"], players.Items.Select(i => i.Action));
        // A page with only some actions checked reports AllChecked as null, the mixed state.
        Assert.Null(players.AllChecked);

        players.Items[1].IsChecked = false;
        // Four permissions start selected. Unchecking view leaves three, and checking update adds
        // update plus view again, giving five.
        players.Items[3].IsChecked = true;   // update brings view back
        Assert.True(players.Items[1].IsChecked);
        Assert.Equal(h.Loc.Format("RoleForm_SelectedCount", 5), form.SelectedCountText);

        await form.SaveCommand.ExecuteAsync(null);
        Assert.Null(staff.Panel);
        Assert.Equal(h.Loc["Msg_Updated"], staff.Notice);
    }

    [Fact]
    public async Task Deleting_a_role_with_members_asks_where_they_go()
    {
        var h = new MembersHarness(ApiFlavor.V2, MembersHarness.As("dev"));
        var staff = await h.StaffAsync();

        await staff.DeleteRoleCommand.ExecuteAsync(staff.Roles.Single(r => r.Role.Name == "reception"));

        // Deleting a role with members asks once for reassignment, naming the role and its member
        // count, 1 here.
        Assert.Equal(h.Loc.Format("Staff_Roles_ReassignHint", "Reception", 1), Assert.Single(h.Dialogs.Asked));
        Assert.Equal(h.Loc["Msg_Deleted"], staff.Notice);
    }

    [Fact]
    public async Task A_new_role_needs_both_labels_and_a_permission()
    {
        var h = new MembersHarness(ApiFlavor.V2, MembersHarness.As("dev"));
        var staff = await h.StaffAsync();
        staff.AddRoleCommand.Execute(null);
        var form = Assert.IsType<RoleFormViewModel>(staff.Panel);

        form.LabelEn = "Desk";
        await form.SaveCommand.ExecuteAsync(null);

        // With only the English label set, the save flags the Arabic label and the empty
        // permission list and keeps the form open.
        Assert.Equal(h.Loc["RoleForm_E_LabelRequired"], form.LabelArError);
        Assert.Null(form.LabelEnError);
        Assert.Equal(h.Loc["RoleForm_E_PermissionsRequired"], form.PermissionsError);
        Assert.Same(form, staff.Panel);
    }

    [Fact]
    public async Task The_permission_picker_locks_what_the_actor_lacks()
    {
        var api = new MembersHarness(ApiFlavor.V2).Members.Api;
        // The actor holds only the players list and view permissions, read from the server.
        var access = new Access(false, [PermissionKeys.PlayersList, PermissionKeys.PlayersView], fromServer: true);
        var form = new RoleFormViewModel(api, access, new Localizer(Localizer.English), null);
        await form.LoadAsync();
        var players = form.Pages[0];

        // Both requests are held back by what the actor lacks. Only the two held permissions end
        // up selected and the rest are locked, yet AllChecked reads true and the role ends up
        // acting as captain.
        players.AllChecked = true;
        form.ActsAsAdmin = true;

        Assert.Equal([PermissionKeys.PlayersList, PermissionKeys.PlayersView], form.SelectedPermissions);
        Assert.All(players.Items.Skip(2), i => Assert.True(i.IsLocked));
        Assert.True(players.AllChecked);
        Assert.True(form.ActsAsCaptain);
    }

    [Theory]
    [InlineData("admin", 2)]
    [InlineData("dev", 2)]
    [InlineData("captain", 0)]
    public async Task Trashed_users_are_listed_and_restored_for_devs_and_admins_only(string role, int rows)
    {
        var h = new MembersHarness(session: MembersHarness.As(role));
        var page = await h.TrashedAsync();

        // A captain gets no rows and the no-access state, while admins and devs see two rows.
        Assert.Equal(rows, page.List.Rows.Count);
        Assert.Equal(rows == 0, page.NoAccess);
        if (rows == 0) return;
        Assert.Equal([h.Loc["Role_player"], h.Loc["Role_captain"]], page.List.Rows.Select(r => r.Role?.Text));
        await page.RestoreCommand.ExecuteAsync(page.List.Rows[1]);
        Assert.Equal(h.Loc["Msg_Restored"], page.Notice);
        // Restoring the second row asks exactly once, naming that user.
        Assert.Equal(h.Loc.Format("Trash_ConfirmRestore", "عمار فاضل"), Assert.Single(h.Dialogs.Asked));
    }
}
