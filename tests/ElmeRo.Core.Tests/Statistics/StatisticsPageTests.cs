/*
 * Checks the statistics page built over DemoPages: KPI values with period deltas and tones, charts
 * and tables, date presets and grouping, CSV and PDF export through the file saver, printing, and
 * the expiring-subscriptions panel with renewal and paging. OpenAsync signs in the demo, builds a
 * StatisticsViewModel from its services and loads it before each test. Today comes from the local
 * clock, so the range and granularity expectations are worked out at run time.
 */
using System.Text;
using ElmeRo.Core.Overview;
using ElmeRo.Core.Statistics;
using ElmeRo.Core.ViewModels.Statistics;

namespace ElmeRo.Core.Tests.Statistics;

public class StatisticsPageTests
{
    private static async Task<(DemoPages Demo, StatisticsViewModel Page)> OpenAsync()
    {
        var demo = await DemoPages.SignedInAsync();
        var page = new StatisticsViewModel(demo.Stats, demo.Session, demo.Loc, demo.Clock, demo.Prompts, demo.Files);
        await page.LoadAsync();
        return (demo, page);
    }

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    [Fact]
    public async Task The_page_shows_kpis_with_deltas_charts_and_tables_and_follows_its_filters()
    {
        var (_, page) = await OpenAsync();

        Assert.Equal(1284m, page.Kpis.Single(k => k.Key == "players").Value);
        var fresh = page.Kpis.Single(k => k.Key == "new");
        // 58 new players against 51 gives (58 − 51) / 51 ≈ 13.7%, shown with a plus sign and a
        // good tone.
        Assert.Equal((13.7m, "+13.7%", DeltaTone.Good), (fresh.Delta, fresh.DeltaText, fresh.Tone));   // 58 vs 51
        Assert.Equal(["revenue", "sales", "purchases", "net", "collected", "debts"], page.MoneyKpis.Select(k => k.Key));
        // Purchases rising is bad: 1.9M against 1.65M is +15.2%, toned down.
        Assert.Equal((15.2m, DeltaTone.Bad), (page.MoneyKpis[2].Delta, page.MoneyKpis[2].Tone));
        Assert.True(page.PlayersChart.HasData && page.RevenueChart.HasData);
        Assert.Equal(30, page.PlayersChart.Labels.Count);           // last 30 days, one point a day
        Assert.Equal((4, 4, 2), (page.CardRows.Count, page.Debtors.Count, page.StaffRows.Count));
        Assert.Equal((10, 12), (page.Expiring.Rows.Count, page.Expiring.Total));
        Assert.Contains("staff", page.ExportSections.Select(s => s.Value));

        page.Preset = PresetKey.Year;
        Assert.Equal(new DateRange(new DateOnly(Today.Year, 1, 1), Today), page.Params.Range);
        // The year preset uses daily points for the first 45 days of the year and weekly points
        // after that.
        Assert.Equal(Today.DayOfYear > 45 ? Granularity.Week : Granularity.Day, page.Params.Granularity);
        page.GroupBy = GroupBy.Month;
        // Grouping by month overrides the preset's granularity, which gives one chart label per
        // month so far this year.
        Assert.Equal(Granularity.Month, page.Params.Granularity);
        Assert.Equal(Today.Month, page.PlayersChart.Labels.Count);

        // An edited date is kept to today and makes the range custom.
        page.ToDate = DateTime.Today.AddDays(5);
        page.FromDate = DateTime.Today.AddDays(-2);
        Assert.Equal((PresetKey.Custom, new DateRange(Today.AddDays(-2), Today)), (page.Preset, page.Params.Range));
    }

    [Fact]
    public async Task Exports_go_through_the_file_saver_and_print_is_asked_of_the_host()
    {
        var (demo, page) = await OpenAsync();
        var printed = false;
        page.PrintRequested += (_, _) => printed = true;

        // An unknown section exports nothing and shows the no-data notice as an error.
        await page.ExportCsvAsync("unknown");
        Assert.Equal((demo.Loc["Stats_NoData"], true), (page.Notice, page.NoticeIsError));
        await page.ExportCsvAsync("cards");
        await page.ExportPdfAsync();
        page.PrintCommand.Execute(null);

        var range = page.Params.Range;
        var csv = demo.Files.Saved[0];
        Assert.Equal($"statistics-cards-{range.FromText}_{range.ToText}.csv", csv.Name);
        // The CSV is UTF-8 with a byte-order mark and CRLF line ends, and the mark is trimmed
        // before splitting.
        var lines = Encoding.UTF8.GetString(csv.Bytes).TrimStart('\uFEFF').Split("\r\n");
        Assert.Equal(string.Join(",", new[] { "card", "count", "share", "revenue" }.Select(k => demo.Loc["Stats_Col_" + k])), lines[0]);
        // The cards row keeps the share as 62.9 and the revenue with no separators.
        Assert.Equal("شهري,112,62.9,3920000", lines[1]);
        Assert.Equal($"statistics-{range.FromText}_{range.ToText}.pdf", demo.Files.Saved[1].Name);
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(demo.Files.Saved[1].Bytes));
        // Only the PDF is opened after saving; the CSV is not.
        Assert.Equal([demo.Files.Saved[1].Name], demo.Files.Opened);
        Assert.True(printed);

        // Cancelling the save dialog stores nothing and leaves the previous notice in place.
        demo.Files.Cancel = true;
        await page.ExportCsvAsync("players");
        Assert.Equal(2, demo.Files.Saved.Count);
        Assert.Equal(demo.Loc.Format("Stats_ExportSaved", demo.Files.Saved[1].Name), page.Notice);
    }

    [Fact]
    public async Task A_renewal_is_confirmed_first_and_then_reloads_the_figures()
    {
        var (demo, page) = await OpenAsync();
        var changed = 0;
        demo.Stats.Changed += (_, _) => changed++;
        var row = page.Expiring.Rows[0];

        // Renewal asks first with the row's name, then raises Stats.Changed once and reports
        // success.
        await page.Expiring.RenewAsync(row);

        Assert.Equal([demo.Loc.Format("Stats_RenewConfirm", row.Name)], demo.Prompts.Asked);
        Assert.Equal(1, changed);
        Assert.Equal((demo.Loc["Stats_Renewed"], false), (page.Expiring.Notice, page.Expiring.NoticeIsError));

        // A panel whose prompts answer no does nothing on renewal: no change event and no notice.
        var declined = new ExpiringPanelViewModel(demo.Stats, demo.Loc, new ElmeRo.Core.Platform.AutoPrompts(answer: false));
        await declined.LoadAsync();
        await declined.RenewAsync(declined.Rows[0]);
        Assert.Equal(1, changed);
        Assert.Null(declined.Notice);
    }

    [Fact]
    public async Task The_expiring_panel_pages_and_goes_back_to_the_first_page_on_a_new_window()
    {
        var (_, page) = await OpenAsync();
        var panel = page.Expiring;

        // Twelve expiring rows at ten per page leave two on page 2, after which the next-page
        // command is disabled.
        panel.NextPageCommand.Execute(null);
        Assert.Equal((2, 2), (panel.Page, panel.Rows.Count));
        Assert.False(panel.NextPageCommand.CanExecute(null));

        // Changing the day window goes back to page 1.
        panel.Days = 30;
        Assert.Equal(1, panel.Page);
        Assert.Equal(DaysLeftTone.Red, panel.Rows[0].Tone);          // ends today
        Assert.Equal(DaysLeftTone.Yellow, panel.Rows[9].Tone);       // 22 days left
    }
}
