/*
 * Drives ContentApi against a StubHandler that answers scripted routes and records each request.
 * The tests check how the V2 and Legacy flavors build queries, headers and multipart or JSON
 * bodies, how they read paged or bare-array replies, and how HTTP failures map to ApiException
 * kinds. Each test builds its ContentApi through Api(), sharing this instance's one SessionContext
 * and stub, so the routes added with On and the recorded Calls belong to that test alone. The
 * session starts signed in with the demo session, which supplies the bearer token and the gym id
 * that V2 calls are expected to send.
 */
using System.Net;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Content;
using ElmeRo.Core.Demo;
using ElmeRo.Core.Tests.Support;

namespace ElmeRo.Core.Tests.Content;

public class ContentApiTests
{
    /// <summary>
    /// Shared by every ContentApi a test builds; the 401 test watches its Expired event and expects
    /// Current to be cleared afterwards.
    /// </summary>
    private readonly SessionContext _session = new();
    private readonly StubHandler _stub = new();

    /// <summary>
    /// Signs in before any call so requests carry the demo token; the expiry test also relies on
    /// this session being live when the 401 arrives.
    /// </summary>
    public ContentApiTests() => _session.Set(DemoElmeRoApi.DemoSession);

    /// <summary>
    /// v2 picks ApiFlavor.V2 or Legacy for FeatureFlags, and online feeds Network so that a thrown
    /// HttpRequestException can be reported as Unreachable or Offline.
    /// </summary>
    private ContentApi Api(bool v2, bool online = true) =>
        new(_stub.Client(), _session, new Network(online), new FeatureFlags(v2 ? ApiFlavor.V2 : ApiFlavor.Legacy));

    [Fact]
    public async Task A_v2_list_sends_its_query_and_gym_and_reads_the_paging_under_meta()
    {
        // The paging fields arrive as a mix of strings and numbers, and is_active arrives as "1",
        // so the assertions below check that both forms are read as numbers and a boolean.
        _stub.On(HttpMethod.Get, "admin/v1/advertisements",
            """{"data":[{"id":"5","name":"Ad","is_active":"1","gym_id":"g-1","image_url":"https://i/x.png"}],"meta":{"current_page":"2","last_page":3,"total":41,"per_page":20}}""");

        // PerPage 500 is expected to go out as 100, the padded search to be trimmed, and the empty
        // filter x to be left out of the query.
        var page = await Api(v2: true).GetAdvertisementsAsync(new ContentQuery
        {
            Page = 2, PerPage = 500, Search = " summer ", Filters = new Dictionary<string, string> { ["is_active"] = "1", ["x"] = "" },
        });

        var call = _stub.Calls.Single();
        // The query never sets sort, so -created_at is the order the V2 list adds on its own.
        Assert.Equal(("100", "2", "-created_at", "summer", "1", null),
            (call.Query("per_page"), call.Query("page"), call.Query("sort"), call.Query("filter[search]"), call.Query("filter[is_active]"), call.Query("filter[x]")));
        Assert.Equal("Bearer demo-token", call.Request.Headers.Authorization?.ToString());
        Assert.Equal(DemoElmeRoApi.DemoUser.GymId, call.Request.Headers.GetValues("X-Gym-Id").Single());
        Assert.Equal((2, 3, 41, 20), (page.Page, page.LastPage, page.Total, page.PerPage));
        Assert.Equal((5, true, "https://i/x.png"), (page.Rows[0].Id, page.Rows[0].IsActive, page.Rows[0].ImageUrl));
    }

    [Fact]
    public async Task A_legacy_list_uses_the_old_query_without_the_gym_header_and_reads_a_bare_array()
    {
        // The legacy endpoint returns a bare array with no meta, so paging is expected to collapse
        // to a single page whose total is the row count, here 2.
        _stub.On(HttpMethod.Get, "my/advertisements", """[{"id":1,"city":{"id":1,"name":"Baghdad"}},{"id":2}]""");

        var page = await Api(v2: false).GetAdvertisementsAsync(new ContentQuery { Search = "gym" });

        var call = _stub.Calls.Single();
        // With no PerPage set the legacy query asks for take 25, maps the search to filter[name]
        // and requests the city and country relations.
        Assert.Equal(("25", "gym", "city,country"), (call.Query("take"), call.Query("filter[name]"), call.Query("include")));
        Assert.False(call.Request.Headers.Contains("X-Gym-Id"));
        Assert.Equal((1, 1, 2), (page.Page, page.LastPage, page.Total));
        Assert.Equal("Baghdad", page.Rows[0].City?.Name);
    }

    [Fact]
    public async Task An_update_posts_multipart_with_the_method_override_and_the_file()
    {
        // The update goes out as a POST carrying a _method=PUT form field rather than as a real
        // PUT, and the body assertions look for that field.
        _stub.On(HttpMethod.Post, "admin/v1/advertisements/7", "{}");
        var body = new FormBody().Text("name", "Ad").File("image", ScriptedPrompts.File("a.png"));

        await Api(v2: true).UpdateAdvertisementAsync(7, body);

        var call = _stub.Calls.Single();
        Assert.StartsWith("multipart/form-data", call.Request.Content!.Headers.ContentType!.ToString());
        Assert.Contains("name=_method", call.Body);
        Assert.Contains("PUT", call.Body);
        Assert.Contains("filename=a.png", call.Body);
        // The part's image/png type is expected to follow from the .png file name.
        Assert.Contains("Content-Type: image/png", call.Body);
    }

    [Fact]
    public async Task A_campaign_goes_out_as_snake_case_json_and_comes_back_unwrapped()
    {
        // The reply wraps the record under data and sends recipients_count as a string, so the
        // call must unwrap it and convert the count to 12.
        _stub.On(HttpMethod.Post, "admin/v1/notifications", """{"data":{"id":9,"status":"sent","recipients_count":"12"}}""");
        // With a null schedule, the expected JSON has no scheduled_at key at all, and player_ids
        // are kept because the audience type is players.
        var input = NotificationRules.ToCampaign("t", "m", NotificationRules.ToAudience("players", [1, 2], 7), null);

        var campaign = await Api(v2: true).CreateCampaignAsync(input);

        Assert.Equal("""{"title":"t","body":"m","audience":{"type":"players","player_ids":[1,2]}}""", _stub.Calls.Single().Body);
        Assert.Equal((9, "sent", 12), (campaign.Id, campaign.Status, campaign.RecipientsCount));
    }

    [Theory]
    [InlineData(true, "admin/v1/training-library/days/3?force=1")]
    [InlineData(false, "day/3")]
    public async Task A_forced_name_delete_sends_force_only_on_v2(bool v2, string path)
    {
        // The empty path answers whichever delete URL the chosen flavor builds.
        _stub.On(HttpMethod.Delete, "", "");

        await Api(v2).DeleteNameAsync(NameLibrary.Days, 3, force: true);

        // Legacy builds day/3 and drops force entirely, so a forced delete there is an ordinary
        // delete.
        Assert.Equal(path, _stub.Calls.Single().PathAndQuery);
    }

    [Fact]
    public async Task A_conflict_marked_in_use_becomes_InUseException_and_other_conflicts_stay_api_errors()
    {
        // Both replies are 409s. Only the one with code in_use is expected to become
        // InUseException, with its count read from the string "2".
        _stub.On(HttpMethod.Delete, "admin/v1/training-library/exercises/1", """{"code":"in_use","message":"Used by 2 courses","in_use":"2"}""", HttpStatusCode.Conflict)
             .On(HttpMethod.Delete, "admin/v1/training-library/exercises/2", """{"code":"locked","message":"Locked"}""", HttpStatusCode.Conflict);
        var api = Api(v2: true);

        var inUse = await Assert.ThrowsAsync<InUseException>(() => api.DeleteExerciseAsync(1));
        Assert.Equal(("Used by 2 courses", 2), (inUse.ServerMessage, inUse.Count));
        var conflict = await Assert.ThrowsAsync<ApiException>(() => api.DeleteExerciseAsync(2));
        Assert.Equal((ApiErrorKind.Conflict, "Locked"), (conflict.Kind, conflict.FirstMessage));
    }

    [Fact]
    public async Task A_rejected_form_names_its_field_and_a_401_ends_the_session()
    {
        _stub.On(HttpMethod.Post, "card", """{"message":"Invalid","errors":{"price":["The price must be a number."]}}""", HttpStatusCode.UnprocessableEntity)
             .On(HttpMethod.Get, "my/cards", "{}", HttpStatusCode.Unauthorized);
        var api = Api(v2: false);
        var expired = false;
        // The handler sets this flag so the test can show that the 401 below raised Expired.
        _session.Expired += (_, _) => expired = true;

        // A 422 is read as Validation, and FirstMessage comes from the first entry of the errors
        // map rather than from the top-level message.
        var invalid = await Assert.ThrowsAsync<ApiException>(() => api.CreateCardAsync("a", "x", "30"));
        Assert.Equal((ApiErrorKind.Validation, "The price must be a number."), (invalid.Kind, invalid.FirstMessage));
        // Price and days are sent as the strings that were passed in, so checking them is left to
        // the server.
        Assert.Equal("""{"name":"a","price":"x","days":"30"}""", _stub.Calls[0].Body);
        // A 401 on any call is expected both to throw and to end the session, leaving Current
        // null.
        await Assert.ThrowsAsync<ApiException>(() => api.GetCardsAsync(new ContentQuery()));
        Assert.True(expired);
        Assert.Null(_session.Current);
    }

    /// <summary>
    /// The same exception maps to Unreachable when Network reports online and to Offline when it
    /// does not.
    /// </summary>
    [Theory]
    [InlineData(true, ApiErrorKind.Unreachable)]
    [InlineData(false, ApiErrorKind.Offline)]
    public async Task A_failed_connection_is_told_apart_by_the_network(bool online, ApiErrorKind kind)
    {
        // A null method with an empty path makes every request throw, as a dropped connection
        // would.
        _stub.On(null, "", _ => throw new HttpRequestException("down"));

        var ex = await Assert.ThrowsAsync<ApiException>(() => Api(v2: true, online).GetMusicAsync(new ContentQuery()));

        Assert.Equal(kind, ex.Kind);
    }

    [Fact]
    public async Task A_body_that_is_not_a_list_is_a_bad_response()
    {
        // A JSON string and text that does not parse both fail as BadResponse: one is valid JSON
        // of the wrong shape, the other is not JSON at all.
        _stub.On(HttpMethod.Get, "admin/v1/music", "\"oops\"").On(HttpMethod.Get, "admin/v1/notifications", "{not json");
        var api = Api(v2: true);

        Assert.Equal(ApiErrorKind.BadResponse, (await Assert.ThrowsAsync<ApiException>(() => api.GetMusicAsync(new ContentQuery()))).Kind);
        Assert.Equal(ApiErrorKind.BadResponse, (await Assert.ThrowsAsync<ApiException>(() => api.GetCampaignsAsync(new ContentQuery()))).Kind);
    }
}
