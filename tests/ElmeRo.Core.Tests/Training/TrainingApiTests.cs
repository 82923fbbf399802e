/*
 * Runs ElmeRoApi and the services built on it against a StubHandler that answers by path and
 * records each request, so tests can check the exact path, headers and JSON body sent. The tests
 * cover four flows: signing in, a 401 ending the session, the picked gym sent as a header, and
 * saving an edited course tree. Each test builds its own SessionContext. ElmeRoApi reads the
 * bearer and gym from it and clears it on a 401.
 */
using System.Net;
using System.Text.Json;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Demo;
using ElmeRo.Core.Models;
using ElmeRo.Core.Tests.Support;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.Tests.Training;

/// <summary>ElmeRoApi as the program uses it: through a handler standing in for the server.</summary>
public class TrainingApiTests
{
    private static ElmeRoApi Api(StubHandler stub, ISessionContext session) => new(stub.Client(), session, new Network());

    private static Session SignedIn() => new("tok-1", new User { Id = 1, Name = "Admin", Rule = new Rule { Name = "admin" } });

    [Fact]
    public async Task Signing_in_posts_the_phone_then_reads_details_with_the_new_bearer()
    {
        var stub = new StubHandler()
            .On(HttpMethod.Post, "auth/login", """{"token":"tok-1","success":true,"userAuth":{"id":1,"name":"Login","rule":{"name":"admin"}}}""")
            .On(HttpMethod.Get, "auth/details", """{"id":1,"name":"Details","rule":{"name":"admin"}}""");
        var session = new SessionContext();

        // The phone is typed with Arabic-Indic digits and spaces, so the body check below shows
        // the service normalizes it before posting.
        var outcome = await new AuthService(Api(stub, session), session, new NullSessionStore()).LoginAsync("٠٧٧٠ 000 0000", "pw");

        Assert.Equal(LoginOutcome.Success, outcome);
        var login = stub.Calls[0];
        Assert.Equal("auth/login", login.Path);
        // The login call goes out before any token exists, so it must carry no Authorization
        // header.
        Assert.Null(login.Request.Headers.Authorization);
        using var body = JsonDocument.Parse(login.Body!);
        Assert.Equal("07700000000", body.RootElement.GetProperty("phone").GetString());
        Assert.Equal("pw", body.RootElement.GetProperty("password").GetString());
        var details = stub.Calls[1];
        Assert.Equal("auth/details", details.Path);
        Assert.Equal("Bearer tok-1", details.Request.Headers.Authorization?.ToString());
        // Both responses name the user, but the session keeps the name from auth/details
        // ("Details"), not from the login reply ("Login").
        Assert.Equal("Details", session.Current?.User.Name);
    }

    [Fact]
    public async Task A_401_on_a_course_call_expires_the_session()
    {
        // A null method lets this answer match a course call whatever its HTTP verb.
        var stub = new StubHandler().On(null, "admin/v1/courses", """{"message":"Unauthenticated."}""", HttpStatusCode.Unauthorized);
        var session = new SessionContext();
        session.Set(SignedIn());
        var expired = 0;
        session.Expired += (_, _) => expired++;

        var error = await Assert.ThrowsAsync<ApiException>(() =>
            Api(stub, session).GetCoursesV2Async(new V2CourseQuery(1, 15, null, true, "active")));

        Assert.Equal(ApiErrorKind.Unauthorized, error.Kind);
        // Expired must fire exactly once, and the session must be cleared as well as the
        // ApiException thrown.
        Assert.Equal(1, expired);
        Assert.Null(session.Current);
        // The query's true flag reaches the server as filter[is_template]=1.
        Assert.Equal("1", stub.Calls[0].Query("filter[is_template]"));
    }

    [Fact]
    public async Task A_course_pdf_is_asked_for_in_the_picked_gym()
    {
        var stub = new StubHandler().On(HttpMethod.Get, "admin/v1/courses/5/pdf", "%PDF");
        var session = new SessionContext();
        // The session record is copied with a picked gym, whose Uuid must appear in the GymHeader.
        session.Set(SignedIn() with { PickedGym = new Gym { Uuid = "g-9" } });

        await Api(stub, session).GetCoursePdfV2Async(5, "en");

        Assert.Equal("g-9", stub.Calls.Single().Request.Headers.GetValues(ElmeRoApi.GymHeader).Single());
    }

    [Fact]
    public async Task Saving_a_v2_tree_sends_the_edited_tree_in_its_new_order()
    {
        const string tree = """
            {"data":{"days":[
              {"id":21,"day":{"id":2,"name":"Sun"},"position":1,"muscles":[]},
              {"id":20,"day":{"id":1,"name":"Sat"},"position":0,"muscles":[
                {"id":30,"muscle":{"id":1,"name":"Chest"},"position":0,"exercises":[
                  {"id":40,"training":{"id":11,"name":"Bench"},"position":0,"sets":4,"reps":"8-12","rest_seconds":90,"weight_kg":"60.5","push":{"id":3,"numbers":"4×8-12"}}]}]}]}}
            """;
        // With a null method, this one tree body answers both the GET and the later PUT to the
        // same path.
        var stub = new StubHandler().On(null, "admin/v1/courses/5/tree", tree);
        var session = new SessionContext();
        session.Set(SignedIn());
        var service = new CourseService(Api(stub, session), new FeatureFlags(ApiFlavor.V2));

        var loaded = await service.GetTreeAsync(5);
        // The JSON lists Sun (position 1) before Sat (position 0), so the loaded tree is ordered
        // by position.
        Assert.Equal(["Sat", "Sun"], loaded.Days.Select(d => d.Day.Name));
        var sat = loaded.Days[0];
        // Reps " 12 " is sent trimmed as "12", and the blank Tempo is left out of the body.
        var edited = CourseTreeOps.AddExercise(loaded, sat.Key!, sat.Muscles[0].Key!, new TreeTraining(12, "Fly"), new ExerciseScheme(Sets: 3, Reps: " 12 ", Tempo: "  "));
        // Moving Sat down one place puts Sun at position 0 and Sat at 1 in the saved tree.
        edited = CourseTreeOps.MoveDay(edited, sat.Key!, +1);
        var saved = await service.SaveTreeAsync(5, edited);

        var put = stub.Calls.Single(c => c.Method == HttpMethod.Put);
        Assert.Equal("admin/v1/courses/5/tree", put.Path);
        using var body = JsonDocument.Parse(put.Body!);
        var days = body.RootElement.GetProperty("days");
        // A saved day sends day_id in place of the nested day object.
        Assert.Equal("""{"id":21,"day_id":2,"position":0,"muscles":[]}""", days[0].GetRawText());
        var exercises = days[1].GetProperty("muscles")[0].GetProperty("exercises");
        // The existing exercise keeps its id, sends training_id, turns weight_kg "60.5" into the
        // number 60.5 and drops push.
        Assert.Equal("""{"id":40,"training_id":11,"position":0,"sets":4,"reps":"8-12","rest_seconds":90,"weight_kg":60.5}""", exercises[0].GetRawText());
        // The added exercise has no id yet and takes position 1, after Bench.
        Assert.Equal("""{"training_id":12,"position":1,"sets":3,"reps":"12"}""", exercises[1].GetRawText());
        Assert.Equal(2, saved.Days.Count);
    }
}
