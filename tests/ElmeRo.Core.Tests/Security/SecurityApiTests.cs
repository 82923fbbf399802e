/*
 * Tests run the audit log and gym profile pages over the real HTTP client, ElmeRoApi, with
 * StubHandler answering each path with canned JSON and recording every call. Compose signs in an
 * admin and wraps the API in V2 page services, so each test can check both what the page shows and
 * which queries and methods it sent.
 */
using System.Net;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Demo;
using ElmeRo.Core.Models;
using ElmeRo.Core.Platform;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Tests.Support;
using ElmeRo.Core.ViewModels.Account;
using ElmeRo.Core.ViewModels.Security;

namespace ElmeRo.Core.Tests.Security;

/// <summary>The security pages over ElmeRoApi, the ISecurityApi App registers outside demo mode.</summary>
public class SecurityApiTests
{
    /// <summary>
    /// Returns the API and session as well as the services, because the gym profile page takes them
    /// directly, while the audit log needs only the services.
    /// </summary>
    private static (ElmeRoApi Api, SessionContext Session, PageServices Services) Compose(StubHandler stub)
    {
        var session = new SessionContext();
        session.Set(new Session("tok-1", new User { Id = 1, Name = "Admin", Rule = new Rule { Name = "admin" } }));
        var api = new ElmeRoApi(stub.Client(), session, new Network());
        var platform = new DemoPlatform();
        return (api, session, new PageServices(api, new FeatureFlags(ApiFlavor.V2), platform, platform, platform, new InlineDispatcher()));
    }

    [Fact]
    public async Task An_empty_audit_log_announces_its_empty_state_once_loading_ends()
    {
        // Options, facets and the list all answer empty, with a total of 0 and a single page.
        var stub = new StubHandler()
            .On(HttpMethod.Get, "admin/v1/activity-log/options", """{"data":{}}""")
            .On(HttpMethod.Get, "admin/v1/activity-log/facets", """{"data":{"total":0}}""")
            .On(HttpMethod.Get, "admin/v1/activity-log", """{"data":[],"meta":{"current_page":1,"per_page":25,"total":0,"last_page":1}}""");
        using var page = new AuditLogViewModel(Compose(stub).Services, new Localizer(Localizer.English), TimeProvider.System);
        var announced = new List<bool>();
        // Records the value each time IsEmpty is announced.
        page.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(page.IsEmpty)) announced.Add(page.IsEmpty); };

        await page.LoadAsync();

        // Only the last announcement matters: once loading has ended the page must report itself
        // empty.
        Assert.True(announced[^1]);
    }

    [Fact]
    public async Task The_audit_log_sends_its_filters_sort_and_page_and_follows_the_pager()
    {
        // The list echoes the requested page number into both the row id and current_page, so the
        // shown row reveals which page was fetched; 60 rows at 25 per page give 3 pages.
        var stub = new StubHandler()
            .On(HttpMethod.Get, "admin/v1/activity-log/options", """{"data":{}}""")
            .On(HttpMethod.Get, "admin/v1/activity-log/facets", """{"data":{"total":60,"events":{"deleted":60}}}""")
            .On(HttpMethod.Get, "admin/v1/activity-log", c => (HttpStatusCode.OK,
                $$$"""{"data":[{"id":{{{c.Query("page")}}},"event":"deleted"}],"meta":{"current_page":{{{c.Query("page")}}},"per_page":25,"total":60,"last_page":3}}"""));
        var (_, _, services) = Compose(stub);
        using var page = new AuditLogViewModel(services, new Localizer(Localizer.English), TimeProvider.System);

        await page.LoadAsync();
        // Applying the deletions preset reloads from page 1 with the event filter, and the
        // next-page command then asks for page 2.
        page.ApplyPresetCommand.Execute(page.Presets.Single(p => p.Key == "deletions"));
        await page.NextPageCommand.ExecuteAsync(null);

        var list = stub.Calls.Where(c => c.Path == "admin/v1/activity-log").ToList();
        var last = list[^1];
        // The last list call carries page 2, 25 per page, the default newest-first sort and the
        // preset's event filter.
        Assert.Equal(("2", "25", "-created_at", "deleted"), (last.Query("page"), last.Query("per_page"), last.Query("sort"), last.Query("filter[event]")));
        Assert.Equal("1", list[^2].Query("page"));
        // The facets request carries the same event filter as the list.
        Assert.Equal("deleted", stub.Calls.Last(c => c.Path.EndsWith("/facets")).Query("filter[event]"));
        // A row id of 2 shows the page displays the page-2 answer.
        Assert.Equal((2, 3, 2L), (page.Pager.Page, page.Pager.LastPage, page.Rows.Single().Entry.Id));
    }

    [Fact]
    public async Task Field_errors_from_the_server_land_on_the_gym_profile_fields()
    {
        // Saving the gym fails with 422 and field errors keyed "name" and "address.ar".
        var stub = new StubHandler()
            .On(HttpMethod.Get, "admin/v1/my-gym", """{"data":{"id":1,"name":"Gym","city_id":2,"gender":"both"}}""")
            .On(HttpMethod.Get, "admin/v1/gym-settings", """{"data":{"phone":"07700000000"}}""")
            .On(HttpMethod.Get, "admin/v1/lookups/cities", """{"data":[{"id":2,"name":"Basra"}]}""")
            .On(HttpMethod.Post, "admin/v1/my-gym", """{"message":"Invalid.","errors":{"name":["The name is taken."],"address.ar":["Too long."]}}""",
                HttpStatusCode.UnprocessableEntity);
        var (api, session, services) = Compose(stub);
        var loc = new Localizer(Localizer.English);
        using var page = new GymProfileViewModel(api, session, services, new RecordingLauncher(), loc, TimeProvider.System);

        await page.LoadAsync();
        await page.SaveAsync();

        // The server's "both" gender is shown as "mixed" and the city id is matched to its name.
        Assert.Equal(("Gym", "2", "mixed", "Basra"), (page.Name, page.CityId, page.Gender, page.CardCity));
        // The server's "address.ar" error lands on the address field.
        Assert.Equal(("The name is taken.", "Too long."), (page.NameError, page.AddressError));
        Assert.Null(page.Notice);
        // After the failed gym save no PUT to gym settings is sent.
        Assert.DoesNotContain(stub.Calls, c => c.Path == "admin/v1/gym-settings" && c.Method == HttpMethod.Put);
    }
}
