/*
 * Tests the player, trash, staff and role pages end to end over MembersApi and ElmeRoApi, with a
 * stub HTTP handler answering canned bodies by method and path. Each test composes the transport
 * with the demo session under one flavor, drives a page's commands, then checks the recorded
 * requests and what the page shows. The requests are checked by path, query keys, and JSON or
 * multipart body. The flavor decides routes, query names and envelope shape: legacy reads paging
 * beside the rows, V2 reads data plus meta.
 */
using System.Text.Json;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Demo;
using ElmeRo.Core.Models;
using ElmeRo.Core.Platform;
using ElmeRo.Core.Tests.Support;
using ElmeRo.Core.ViewModels.Members;

namespace ElmeRo.Core.Tests.Members;

/// <summary>The member pages over MembersApi over ElmeRoApi, as App.ConfigureServices joins them outside demo mode.</summary>
public class MembersApiTests
{
    /// <summary>
    /// Legacy page shape: rows and paging fields at the top level, 40 rows over 2 pages.
    /// </summary>
    private const string List = """{"data":[{"id":1,"name":"Ali"},{"id":20,"name":"Omar","rule":{"id":5,"name":"player"}}],"current_page":1,"per_page":25,"total":40,"last_page":2}""";
    /// <summary>
    /// V2 shape of the same page, with the paging inside meta.
    /// </summary>
    private const string V2List = """{"data":[{"id":1,"name":"Ali"}],"meta":{"current_page":1,"per_page":25,"total":40,"last_page":2}}""";

    private readonly StubHandler _stub = new();
    private readonly SessionContext _session = new();
    private readonly Localizer _loc = new(Localizer.English);
    private readonly AutoDialogService _dialogs = new();

    /// <summary>
    /// The session is set before the transport is built, and one FeatureFlags drives both
    /// MembersApi and AccessService, so routes and permissions follow the same flavor.
    /// </summary>
    private (MembersApi Api, IAccessService Access) Compose(ApiFlavor flavor)
    {
        _session.Set(DemoElmeRoApi.DemoSession);
        var flags = new FeatureFlags(flavor);
        var transport = new ElmeRoApi(_stub.Client(), _session, new SystemNetworkStatus());
        return (new MembersApi(transport, flags), new AccessService(transport, _session, flags));
    }

    private async Task<PlayersViewModel> PlayersAsync(ApiFlavor flavor)
    {
        var (api, access) = Compose(flavor);
        // A fixed clock keeps any time-based text in requests repeatable.
        var page = new PlayersViewModel(api, access, _session, _loc, _dialogs, new FixedClock(MembersHarness.Now));
        await page.LoadAsync();
        return page;
    }

    /// <summary>
    /// Only calls that sent a JSON body are passed here, so the body is not null.
    /// </summary>
    private static JsonElement Json(StubHandler.Call call) => JsonDocument.Parse(call.Body!).RootElement;

    [Theory]
    [InlineData(ApiFlavor.Legacy, "active", "player/info", "player_not_expaired", "1", "filter[name]")]
    [InlineData(ApiFlavor.V2, "today", "admin/v1/players", "filter[subscription_status]", "started_today", "filter[search]")]
    [InlineData(ApiFlavor.V2, "debt", "admin/v1/players", "filter[has_debt]", "1", "filter[search]")]
    public async Task The_players_list_requests_its_view_search_and_next_page(
        ApiFlavor flavor, string view, string path, string viewKey, string viewValue, string searchKey)
    {
        _stub.On(HttpMethod.Get, path, flavor == ApiFlavor.V2 ? V2List : List);
        var page = await PlayersAsync(flavor);
        // With no debounce, each Search change reloads at once, and LastLoad awaits that load.
        page.List.DebounceMs = 0;

        await page.SelectViewCommand.ExecuteAsync(page.Views.Single(v => v.Key == view));
        // The padding is trimmed and the Arabic-Indic digit converted, so the request carries
        // "3Ali".
        page.List.Search = " ٣Ali ";
        await page.List.LastLoad;
        page.List.NextPageCommand.Execute(null);
        await page.List.LastLoad;

        var call = _stub.Calls.Last();
        Assert.Equal(path, call.Path);
        // The last request asks for page 2 with the view filter, the search under the flavor's
        // key, and newest first.
        Assert.Equal((viewValue, "3Ali", "2", "-created_at"), (call.Query(viewKey), call.Query(searchKey), call.Query("page"), call.Query("sort")));
        Assert.Equal("subscriptions,debts,city", call.Query("include"));
        // After page 2 of last_page 2, CanGoNext is false.
        Assert.Equal(("Ali", 40, false), (page.List.Rows[0].Name, page.List.Total, page.List.CanGoNext));
    }

    [Fact]
    public async Task On_v1_the_expired_view_drops_the_listing_query_and_the_trash_asks_for_players()
    {
        _stub.On(HttpMethod.Get, "player/info", List).On(HttpMethod.Get, "deleted/users", List);
        var page = await PlayersAsync(ApiFlavor.Legacy);
        // A phone filter set before choosing the expired view, to show that view leaves it out.
        page.FilterPhone = "0770";
        await page.List.LastLoad;

        await page.SelectViewCommand.ExecuteAsync(page.Views.Single(v => v.Key == "expired"));
        var expired = _stub.Calls.Last();
        await page.SelectViewCommand.ExecuteAsync(page.Views.Single(v => v.Key == "deleted"));
        var trash = _stub.Calls.Last();

        // On legacy the expired request carries only player_expaired, with no phone filter or
        // sort.
        Assert.Equal(("1", null, null), (expired.Query("player_expaired"), expired.Query("filter[phone]"), expired.Query("sort")));
        // The trash request is filtered to rule_id 5, and row 1's rule is shown with the
        // Role_player text.
        Assert.Equal(("deleted/users", "5"), (trash.Path, trash.Query("filter[rule_id]")));
        Assert.Equal(_loc["Role_player"], page.Deleted.Rows[1].Role?.Text);
    }

    [Fact]
    public async Task On_v2_the_pages_follow_the_permissions_from_me_and_read_the_data_envelope()
    {
        // Here me grants only the two player read permissions, nothing to create or delete.
        _stub.On(HttpMethod.Get, "admin/v1/me", """{"data":{"role":{"name":"reception"},"permissions":["players list","view players"]}}""")
            .On(HttpMethod.Get, "admin/v1/players/1", """{"data":{"id":1,"name":"Ali B","balance":"2500"}}""")
            .On(HttpMethod.Get, "admin/v1/players", V2List);
        var page = await PlayersAsync(ApiFlavor.V2);

        // So the page lists but cannot create or delete, and the deleted view is not offered.
        Assert.Equal((true, false, false), (page.CanList, page.CanCreate, page.CanDelete));
        Assert.DoesNotContain(page.Views, v => v.Key == "deleted");

        // Opening a row fetches that player by id; the detail shows the fetched name, not the
        // list's.
        await page.OpenAsync(page.List.Rows[0].Member);
        var detail = Assert.IsType<PlayerDetailViewModel>(page.Panel);
        Assert.Equal("Ali B", detail.Name);
        Assert.Equal(["info"], detail.Tabs.Select(t => t.Key));
        // The balance text "2500" is shown at info row 7 as 2,500 followed by the currency text.
        Assert.Equal((_loc["Players_D_balance"], "2,500 " + _loc["Currency"]), (detail.Info[7].Label, detail.Info[7].Value));
    }

    [Fact]
    public async Task On_v1_the_detail_reads_the_bare_player_and_keeps_only_their_weights()
    {
        // The weight history holds entries for users 1 and 2; the detail keeps only user 1's.
        _stub.On(HttpMethod.Get, "player/info", List)
            .On(HttpMethod.Get, "user/1", """{"id":1,"name":"Ali B"}""")
            .On(HttpMethod.Get, "my/weight/histories", """{"data":[{"id":1,"weight":80,"date":"2026-10-01","user_id":1},{"id":2,"weight":99,"date":"2026-10-02","user_id":2}]}""");
        var page = await PlayersAsync(ApiFlavor.Legacy);
        await page.OpenAsync(page.List.Rows[0].Member);
        var detail = (PlayerDetailViewModel)page.Panel!;

        await detail.SelectTabCommand.ExecuteAsync(detail.Tabs.Single(t => t.Key == "weight"));

        Assert.Equal("Ali B", detail.Name);
        Assert.Equal(80, Assert.Single(detail.WeightSeries).Kg);
        // The weight request itself is also filtered by user_id 1.
        Assert.Equal("1", _stub.Calls.Last().Query("user_id"));
    }

    [Theory]
    [InlineData(ApiFlavor.Legacy, "add/player/subscription", "player/info", "city", "my/cards")]
    [InlineData(ApiFlavor.V2, "admin/v1/players", "admin/v1/players", "admin/v1/lookups/cities", "admin/v1/lookups/cards")]
    public async Task Adding_a_player_with_a_package_sends_one_create_per_flavor(
        ApiFlavor flavor, string create, string list, string cities, string cards)
    {
        // The lookups supply the city and card the form selects; the create call answers an empty
        // object.
        _stub.On(HttpMethod.Post, create, "{}")
            .On(HttpMethod.Get, list, flavor == ApiFlavor.V2 ? V2List : List)
            .On(HttpMethod.Get, cities, """{"data":[{"id":4,"name":"Basra"}]}""")
            .On(HttpMethod.Get, cards, """{"data":[{"id":2,"name":"Month","days":"30"}]}""");
        var page = await PlayersAsync(flavor);
        page.AddCommand.Execute(null);
        var form = Assert.IsType<PlayerFormViewModel>(page.Panel);

        (form.Name, form.Phone, form.Password, form.StartTime) = (" Ali ", "٠٧٧٠ 1234567", "secret1", "7:30");
        (form.SelectedCity, form.SelectedCard) = (form.Cities[0], form.Cards[0]);
        // The name is trimmed, the phone's Arabic-Indic digits and space are normalised, and 7:30
        // becomes 07:30:00 in the start date.
        await form.SaveCommand.ExecuteAsync(null);

        var body = Json(_stub.Calls.Single(c => c.Method == HttpMethod.Post));
        // V2 nests the subscription fields under subscription, while legacy sends them at the top
        // level of the same single request.
        var sub = flavor == ApiFlavor.V2 ? body.GetProperty("subscription") : body;
        Assert.Equal(("Ali", "07701234567", 4), (body.GetProperty("name").GetString(), body.GetProperty("phone").GetString(), body.GetProperty("city_id").GetInt32()));
        Assert.Equal((2, "2026-11-15 07:30:00"), (sub.GetProperty("card_id").GetInt32(), sub.GetProperty("start_date").GetString()));
        Assert.Equal(_loc["Msg_Created"], page.Notice);
    }

    [Theory]
    [InlineData(ApiFlavor.Legacy, StaffKind.Admin, "add/admin", false)]
    [InlineData(ApiFlavor.Legacy, StaffKind.Captain, "add/captain", false)]
    [InlineData(ApiFlavor.V2, StaffKind.Admin, "admin/v1/staff", true)]
    public async Task Staff_are_written_as_multipart_with_the_photo(ApiFlavor flavor, StaffKind kind, string path, bool sendsRole)
    {
        _stub.On(null, "", "{}");
        var (api, _) = Compose(flavor);
        var photo = new ImageFile("me.png", [1, 2, 3], "image/png");

        // The create goes out as multipart with the image part, and only the V2 route adds
        // role_id.
        await api.CreateStaffAsync(kind, 11, new Dictionary<string, string> { ["name"] = "Hadi" }, photo);
        await api.UpdateStaffAsync(8, new Dictionary<string, string> { ["name"] = "Hadi" }, null);

        var (created, updated) = (_stub.Calls[0], _stub.Calls[1]);
        Assert.Equal(path, created.Path);
        Assert.Contains("name=image; filename=me.png", created.Body);
        Assert.Equal(sendsRole, created.Body!.Contains("name=role_id"));
        Assert.Equal(HttpMethod.Post, updated.Method);
        // The update is sent as POST with a _method field of PUT, so a multipart body can still
        // carry a PUT.
        Assert.Contains("name=_method\r\n\r\nPUT", updated.Body);
    }

    [Theory]
    [InlineData("Response content must be a string", "Msg_Restored", null)]
    [InlineData("Server Error", "Error_Server", 500)]
    public async Task A_legacy_restore_counts_the_servers_known_500_as_done(string message, string notice, int? status)
    {
        // Both restores answer 500. Only the one with this exact message counts as done and shows
        // Msg_Restored; any other gives Error_Server with the status.
        _stub.On(HttpMethod.Get, "deleted/users", List)
            .On(HttpMethod.Get, "restore/deleted/user/20", $$"""{"message":"{{message}}"}""", System.Net.HttpStatusCode.InternalServerError);
        var (api, _) = Compose(ApiFlavor.Legacy);
        var page = new TrashedUsersViewModel(api, _session, _loc, _dialogs);
        await page.LoadAsync();

        // Row 1 is the player with id 20, matching the stubbed restore path.
        await page.RestoreCommand.ExecuteAsync(page.List.Rows[1]);

        Assert.Equal(status is null ? _loc[notice] : _loc.Format(notice, status), page.Notice);
        // The trash list is asked sorted by most recently updated, with the rule included.
        Assert.Equal(("-updated_at", "rule"), (_stub.Calls[0].Query("sort"), _stub.Calls[0].Query("include")));
    }

    [Fact]
    public async Task Roles_are_read_and_written_on_the_v2_routes()
    {
        const string role = """{"id":11,"name":"reception","label":{"ar":"استقبال","en":"Reception"},"legacy_rule_id":3,"users_count":2,"permissions":["players list"]}""";
        _stub.On(HttpMethod.Get, "admin/v1/me", """{"data":{"role":{"name":"dev"},"permissions":[]}}""")
            .On(HttpMethod.Get, "admin/v1/roles/permissions-catalog", """{"data":[{"page":"players","permissions":[{"name":"view players","action":"view"},{"name":"players list","action":"list"}]},{"page":"gyms","scope":"platform","permissions":[{"name":"gyms list","action":"list"}]}]}""")
            .On(HttpMethod.Get, "admin/v1/roles/11", $$"""{"data":{{role}}}""")
            .On(HttpMethod.Get, "admin/v1/roles", $$"""{"data":[{{role}},{"id":3,"name":"captain","is_system":true,"legacy_rule_id":3}]}""")
            .On(HttpMethod.Get, "admin/v1/staff", V2List)
            .On(null, "admin/v1/roles/11", "{}");
        var (api, access) = Compose(ApiFlavor.V2);
        var staff = new StaffViewModel(api, access, _session, _loc, _dialogs, new NoFilePicker());
        await staff.LoadAsync();
        var reception = staff.Roles.Single(r => r.Role.Id == 11);

        // The form keeps only the gym page of the catalog and orders its actions list before view.
        var form = new RoleFormViewModel(api, staff.Access, _loc, reception.Role);
        await form.LoadAsync();
        Assert.Equal(["list", "view"], Assert.Single(form.Pages).Items.Select(i => i.Action));
        // Ticks view, adding it to the role's existing "players list".
        form.Pages[0].Items[1].IsChecked = true;
        await form.SaveCommand.ExecuteAsync(null);
        await staff.DeleteRoleCommand.ExecuteAsync(reception);

        var put = _stub.Calls.Single(c => c.Method == HttpMethod.Put);
        Assert.Equal("admin/v1/roles/11", put.Path);
        // The PUT sends both permissions and keeps the role's legacy_rule_id 3.
        Assert.Equal("""["players list","view players"]""", Json(put).GetProperty("permissions").GetRawText());
        Assert.Equal(3, Json(put).GetProperty("legacy_rule_id").GetInt32());
        var delete = _stub.Calls.Single(c => c.Method == HttpMethod.Delete);
        // Deleting passes reassign_to 3, the id of the only other role in the list.
        Assert.Equal(("admin/v1/roles/11", "3"), (delete.Path, delete.Query("reassign_to")));
    }
}
