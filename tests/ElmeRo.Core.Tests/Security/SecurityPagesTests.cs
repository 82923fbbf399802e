/*
 * Tests run the audit log and sessions pages over the signed-in demo services, checking what
 * loads, how presets and chips change the filters, which details open and what navigation requests
 * are raised. The last test shows both pages on the legacy flavor stay empty behind an upgrade
 * notice.
 */
using ElmeRo.Core.Platform;
using ElmeRo.Core.Tests.Statistics;
using ElmeRo.Core.ViewModels.Security;

namespace ElmeRo.Core.Tests.Security;

public class SecurityPagesTests
{
    [Fact]
    public async Task The_audit_log_loads_rows_facets_and_timeline_filters_by_preset_and_links_to_the_session()
    {
        var demo = await DemoPages.SignedInAsync();
        // A zero debounce lets a filter change reload straight away instead of after a delay.
        using var page = new AuditLogViewModel(demo.Services, demo.Loc, demo.Clock) { DebounceDelay = TimeSpan.Zero };
        PageRequest? request = null;
        page.NavigationRequested += (_, r) => request = r;

        await page.LoadAsync();

        Assert.Equal(6, page.Rows.Count);
        // The first row lists two changed fields and then "one more", matching the three changes
        // its detail shows.
        Assert.Equal("expair_date, price " + demo.Loc.Format("Audit_More", 1), page.Rows[0].ChangedFields);
        Assert.Equal(("146", 6, true), (page.TotalText, page.Pager.LastPage, page.Pager.CanNext));
        Assert.Equal("updated", page.EventFacets[0].Value);
        // The first timeline bar is the tallest, at ratio 1.0.
        Assert.Equal((14, 1.0, "11-01"), (page.Timeline.Count, page.Timeline[0].Ratio, page.Timeline[0].Label));
        Assert.True(page.Presets.Single(p => p.Key == "all").IsActive);

        // The sign-ins preset sets the event list, lights its two chips and becomes the only
        // active preset, and counts as a single filter.
        page.ApplyPresetCommand.Execute(page.Presets.Single(p => p.Key == "signIns"));
        Assert.Equal("login,login_failed", page.Events);
        Assert.Equal(["login", "login_failed"], page.EventChips.Where(c => c.IsActive).Select(c => c.Key));
        Assert.Equal(["signIns"], page.Presets.Where(c => c.IsActive).Select(c => c.Key));
        Assert.Equal(1, page.ActiveFilterCount);

        await page.OpenEntryAsync(page.Rows[0]);
        Assert.Equal(3, page.Detail!.Changes.Count);
        page.OpenSessionCommand.Execute(null);
        // Opening the session from the entry asks for the sessions page with that session's id.
        Assert.Equal(new PageRequest("sessions", 431L), request);

        await page.ExportCommand.ExecuteAsync(null);
        Assert.Equal(demo.Loc["Audit_Exported"], page.Notice);
    }

    [Fact]
    public async Task Sessions_list_people_and_sign_ins_show_a_detail_and_end_a_session_but_not_the_current_one()
    {
        var demo = await DemoPages.SignedInAsync();
        using var page = new SessionsViewModel(demo.Services, demo.Loc, demo.Clock) { DebounceDelay = TimeSpan.Zero };
        PageRequest? request = null;
        page.NavigationRequested += (_, r) => request = r;

        await page.LoadAsync();

        // The six KPI values in their fixed order.
        Assert.Equal(["1", "2", "2", "3", "4", "2"], page.Kpis.Select(k => k.Value));
        Assert.Equal(3, page.People.Count);
        Assert.Equal(demo.Loc.Format("Sessions_OpenOfAll", 1, 9), page.People[1].SessionsText);

        // Viewing a person's sessions switches to the sign-ins tab and filters by that person's
        // user id.
        page.ViewSessionsCommand.Execute(page.People[1]);
        Assert.True(page.IsSignInsTab);
        Assert.Equal("12", page.SessionFilters()["user_id"]);
        Assert.Equal(3, page.Sessions.Count);
        var current = page.Sessions.Single(s => s.IsCurrent);
        Assert.False(current.CanEnd);
        Assert.Equal("Windows 11", current.Device);

        // Ending the current session is refused without a notice.
        await page.EndSessionAsync(current);
        Assert.Null(page.Notice);
        await page.EndSessionAsync(page.Sessions.Single(s => s.Session.Id == 429));
        Assert.Equal(demo.Loc["Sessions_Ended"], page.Notice);

        await page.EndAllAsync(page.People[1]);
        Assert.Equal(demo.Loc["Sessions_EndedAll"], page.Notice);

        await page.ViewSessionAsync(page.Sessions.Single(s => s.Session.Id == 429));
        Assert.Equal("Chrome 142 · macOS 15", page.Detail!.Fields.Single(f => f.Label == demo.Loc["Sessions_FieldDevice"]).Value);
        Assert.True(page.Detail.CanEnd);
        page.OpenAuditLogCommand.Execute(null);
        Assert.Equal("auditLog", request!.Key);
        // Opening the audit log from the detail passes the person as the causer filter.
        Assert.Equal("12", ((IReadOnlyDictionary<string, string>)request.Argument!)["causer_id"]);
    }

    [Fact]
    public async Task On_the_legacy_api_the_security_pages_show_the_upgrade_notice_and_ask_nothing()
    {
        var demo = await DemoPages.SignedInAsync(v2: false);
        using var audit = new AuditLogViewModel(demo.Services, demo.Loc, demo.Clock);
        using var sessions = new SessionsViewModel(demo.Services, demo.Loc, demo.Clock);

        await audit.LoadAsync();
        await sessions.LoadAsync();

        Assert.True(audit.IsUpgradeRequired && sessions.IsUpgradeRequired);
        Assert.False(audit.ShowContent || sessions.ShowContent);
        Assert.Empty(audit.Rows);
        Assert.Empty(sessions.People);
    }
}
