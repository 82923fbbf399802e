/*
 * Drives the desktop window through a fixed script of screens, saving each state as a PNG and
 * scanning its visual tree for layout problems, and ends the run with overlaps.txt and an integer
 * exit code. RunAsync first self-tests the cut-text scan, then loops over language, theme and
 * window size, and for each combination walks the splash, login and gym picker and then a shell
 * whose pages are visited by the grouped helpers. Every frame goes through Shot, which waits for
 * the dispatcher to settle, renders the window root over its background and appends findings to a
 * shared StringBuilder, while a callback counts the frames that had findings. The helpers share
 * the window, the main view model and the session, so call order matters: the session is cleared
 * before the splash and set before any shell is built. Several pages are built directly on
 * V2-flavour services or demo APIs, so both API models appear in one run.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Content;
using ElmeRo.Core.Demo;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Navigation;
using ElmeRo.Core.Platform;
using ElmeRo.Core.Settings;
using Serilog;
using ElmeRo.Core.Training;
using ElmeRo.Core.ViewModels;
using ElmeRo.Core.ViewModels.Account;
using ElmeRo.Core.ViewModels.Billing;
using ElmeRo.Core.ViewModels.Content;
using ElmeRo.Core.ViewModels.Finance;
using ElmeRo.Core.ViewModels.Members;
using ElmeRo.Core.ViewModels.Security;
using ElmeRo.Core.ViewModels.Statistics;
using ElmeRo.Core.ViewModels.Training;
using ElmeRo.Desktop.Controls;
using ElmeRo.Desktop.Services;
using ElmeRo.Desktop.Views;
using ElmeRo.Desktop.Views.Statistics;
using IConfirmService = ElmeRo.Core.Training.IConfirmService;
using ThemeMode = ElmeRo.Core.Settings.ThemeMode;

namespace ElmeRo.Desktop.Diagnostics;

/// <summary>
/// Renders each screen to PNG for visual review, in English and Arabic, in both themes and
/// at two window sizes, and checks every frame for overlapping elements and cut text.
/// </summary>
public sealed class ScreenshotRunner
{
    /// <summary>
    /// The window and main view model are shared by every frame: _window.Root is what gets rendered
    /// and scanned, and assigning _main.CurrentScreen is how each screen is put on show.
    /// </summary>
    private readonly MainWindow _window;
    private readonly MainViewModel _main;
    private readonly IScreenFactory _screens;
    private readonly ISessionContext _session;
    private readonly ILocalizer _loc;
    private readonly IThemeService _theme;
    private readonly ISettingsStore _settings;
    private readonly IElmeRoApi _api;
    private readonly IBillingApi _billing;
    private readonly IAuthService _auth;
    private readonly IExternalLauncher _launcher;
    private readonly IDocumentService _docs;
    private readonly ITrainingApi _training;
    private readonly IConfirmService _confirm;
    private readonly ICourseDocuments _documents;
    /// <summary>
    /// Template for the security and account pages; AccountAndSecurityShots copies it with a with
    /// expression so that only the flags change.
    /// </summary>
    private readonly PageServices _services;

    /// <summary>
    /// Only stores the dependencies; nothing touches the window until RunAsync is awaited, so
    /// construction has no visible effect.
    /// </summary>
    public ScreenshotRunner(
        MainWindow window,
        MainViewModel main,
        IScreenFactory screens,
        ISessionContext session,
        ILocalizer loc,
        IThemeService theme,
        ISettingsStore settings,
        IElmeRoApi api,
        IBillingApi billing,
        IAuthService auth,
        IExternalLauncher launcher,
        IDocumentService docs,
        ITrainingApi training,
        IConfirmService confirm,
        ICourseDocuments documents,
        PageServices services)
    {
        _api = api;
        _billing = billing;
        _auth = auth;
        _launcher = launcher;
        _docs = docs;
        _training = training;
        _confirm = confirm;
        _documents = documents;
        _services = services;
        _window = window;
        _main = main;
        _screens = screens;
        _session = session;
        _loc = loc;
        _theme = theme;
        _settings = settings;
    }

    /// <summary>
    /// Writes the screenshots, overlaps.txt and, on failure, error.txt into dir, and returns an
    /// exit code: 0 when no frame had findings and no unhandled UI error occurred, 2 when some
    /// frame had findings, 3 when App.UnhandledErrors is above zero (this wins over 2), and 1 when
    /// anything threw. For example, five frames with findings and no UI errors give 2.
    /// </summary>
    public async Task<int> RunAsync(string dir)
    {
        try
        {
            // Created before anything else because Shot and the final report write straight into
            // it; CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(dir);

            // report collects findings for every frame across all combinations, while overlapCount
            // counts frames with at least one finding, not the findings themselves; the lambda
            // passed to each Shot call is the only thing that raises it.
            var report = new StringBuilder();
            var overlapCount = 0;

            // Name goes into file names and W and H into the window size, so the second entry
            // gives prefixes such as en-light-960 and a 960 by 640 window.
            var sizes = new (string Name, double W, double H)[]
            {
                ("1280", 1280, 800),
                ("960", 960, 640),
            };

            // The cut-text scan is checked against a known short box and a known growing box
            // before any frame, so a scan that silently reports nothing cannot produce a clean
            // run; the throw lands in the catch below and ends the run with exit 1.
            if (!CutTextCheckWorks())
            {
                throw new InvalidOperationException(
                    "Cut-text self-test failed: LayoutInspector.FindCutText missed two lines in a box too short for " +
                    "them, or flagged a box that grows with its text.");
            }

            // Arabic runs before English; the three nested loops give 2 languages × 2 themes × 2
            // sizes = 8 combinations, each repeating the whole script below.
            foreach (var lang in new[] { "ar", "en" })
            {
                foreach (var theme in new[] { ThemeMode.Dark, ThemeMode.Light })
                foreach (var size in sizes)
                {
                    // Language, theme and size are applied again at the top of every iteration,
                    // before its first frame, so every screen built later in the iteration is
                    // created and rendered under them.
                    _loc.SetLanguage(lang);
                    _theme.Apply(theme);
                    _window.Width = size.W;        // pixels, independent of DPI
                    _window.Height = size.H;
                    // Every file name of this combination starts with this prefix, e.g.
                    // ar-dark-1280; the frame part that follows carries a number and a suffix, and
                    // the suffix is what keeps names from different groups apart where numbers
                    // repeat, as in -09-ads and -09-courses.
                    var prefix = $"{lang}-{theme.ToString().ToLowerInvariant()}-{size.Name}";

                    // Frame 1: the splash screen, with no session.
                    _session.Clear();
                    // With the session cleared, the splash and login screens are shown as on a
                    // fresh start.
                    _main.CurrentScreen = _screens.CreateSplash();
                    await Shot(dir, prefix + "-01-loader", report, () => overlapCount++, settleMs: 500);

                    // This login model is reused for frame 3, so that frame shows the same screen
                    // after an empty sign-in.
                    var login = _screens.CreateLogin(_main, null);
                    _main.CurrentScreen = login;
                    await Shot(dir, prefix + "-02-login", report, () => overlapCount++, settleMs: 500);

                    // Frame 3: its inline field errors under the initial config.
                    await login.SignInCommand.ExecuteAsync(null);
                    await Shot(dir, prefix + "-03-login-field-errors", report, () => overlapCount++, settleMs: 500);

                    // Frame 4: the backend rejects the login, and the banner shows the cause.
                    var fail = new LoginViewModel(new FailingAuth(), _loc, _main, _settings, noticeKey: "Login_SessionExpired")
                    {
                        Phone = "07000000000",
                        Password = "123456",
                    };
                    // The failing login model is put on screen before its command runs, so
                    // whatever its sign-in shows appears on the screen being captured.
                    _main.CurrentScreen = fail;
                    // FailingAuth.LoginAsync throws at the call rather than returning a faulted
                    // task; the frame records whatever the view model shows once that exception
                    // reaches it.
                    await fail.SignInCommand.ExecuteAsync(null);
                    await Shot(dir, prefix + "-04-login-error", report, () => overlapCount++, settleMs: 500);

                    // The gym picker, then its empty state.
                    var picker = _screens.CreateGymPicker(_main);
                    // Zero is set before the picker is shown and searched, so no debounce wait
                    // sits between setting Search and the reloads below.
                    picker.DebounceMs = 0;
                    _main.CurrentScreen = picker;
                    await picker.LoadAsync();
                    // FirstOrDefault leaves Selected null when the demo list is empty, and the
                    // frame is still taken without a selection.
                    picker.Selected = picker.Gyms.FirstOrDefault();
                    await Shot(dir, prefix + "-04b-gym-picker", report, () => overlapCount++, settleMs: 500);
                    picker.Search = "zzz";                      // no match: the empty state must be checked
                    // LoadAsync is called again after Search changes, so the list is reloaded with
                    // the filter before the empty-state frame.
                    await picker.LoadAsync();
                    await Shot(dir, prefix + "-04c-gym-picker-empty", report, () => overlapCount++, settleMs: 500);

                    // The demo session is set only after the login and picker frames, since those
                    // are shown without one, and every shell below is built with this session
                    // context.
                    _session.Set(DemoElmeRoApi.DemoSession);

                    // Frame 5: the default page, Overview.
                    var shell = _screens.CreateShell(_main, false);
                    _main.CurrentScreen = shell;
                    // The first shell frame waits 1500 ms instead of 500 ms, giving the freshly
                    // created shell and its default page longer to finish loading before capture.
                    await Shot(dir, prefix + "-05-overview", report, () => overlapCount++, settleMs: 1500);

                    // The overview's charts, at the bottom of the page.
                    ScrollPageToEnd();
                    await Shot(dir, prefix + "-05b-overview-charts", report, () => overlapCount++, settleMs: 800);
                    // The same page with the sidebar collapsed.
                    shell.IsSidebarCollapsed = true;
                    await Shot(dir, prefix + "-06-overview-collapsed", report, () => overlapCount++, settleMs: 800);
                    // Restored before navigating, so the statistics and later frames are taken
                    // with the sidebar expanded; BillingShots also sets it to false before its
                    // frames.
                    shell.IsSidebarCollapsed = false;
                    shell.NavigateTo("statistics");
                    await Shot(dir, prefix + "-06b-statistics", report, () => overlapCount++, settleMs: 1500);
                    // The statistics page is scrolled to 45% of its scrollable height for the
                    // charts frame, then to 1.0 for the tables; ScrollPage turns 1.0 into
                    // ScrollToEnd.
                    ScrollPage<StatisticsView>(fraction: 0.45);
                    await Shot(dir, prefix + "-06c-statistics-charts", report, () => overlapCount++, settleMs: 800);
                    ScrollPage<StatisticsView>(fraction: 1.0);
                    await Shot(dir, prefix + "-06d-statistics-tables", report, () => overlapCount++, settleMs: 800);

                    // The groups from here to AccountAndSecurityShots share this shell and run in
                    // this order; each one begins by navigating or setting CurrentPage, so it does
                    // not depend on the page the previous group left.
                    await MembersShotsAsync(shell, dir, prefix, report, () => overlapCount++);

                    // A menu item whose screen is not implemented yet.
                    var soon = shell.AllItems.FirstOrDefault(i => !i.IsImplemented);
                    // Taken only when the menu has an item whose IsImplemented is false; otherwise
                    // the frame is skipped and its file is absent for this combination.
                    if (soon is not null)
                    {
                        shell.Navigate(soon);
                        await Shot(dir, prefix + "-07-coming-soon", report, () => overlapCount++, settleMs: 500);
                    }

                    await BillingShots(shell, dir, prefix, report, () => overlapCount++);
                    await FinanceShots(shell, dir, prefix, report, () => overlapCount++);
                    await CourseShots(shell, dir, prefix, report, () => overlapCount++);

                    await ContentShots(shell, dir, prefix, report, () => overlapCount++);

                    await LibraryShots(shell, dir, prefix, report, () => overlapCount++);

                    await AccountAndSecurityShots(dir, prefix, shell, report, () => overlapCount++);

                    // Builds and disposes its own V2-flavour shell, so the shell above is left
                    // untouched, and frames 20 to 28 of that group come from this second shell.
                    await BillingV2Shots(dir, prefix, report, () => overlapCount++);

                    // Frame 34: a V2-flavour shell whose auth can switch gyms.
                    var v2Flags = new FeatureFlags(ApiFlavor.V2);
                    // Built by hand rather than through _screens so it can take PlatformAuth and a
                    // V2 PageFactory; members is passed as null.
                    var returning = new ShellViewModel(
                        _session, new PlatformAuth(), _loc, _settings, _theme, v2Flags,
                        new PageFactory(_api, _session, _loc, _launcher, TimeProvider.System,
                                        members: null, _billing, v2Flags, _docs), _main);
                    _main.CurrentScreen = returning;
                    returning.NavigateTo(NavKeys.Subscriptions);
                    await Shot(dir, prefix + "-34-switch-gym", report, () => overlapCount++, settleMs: 1200);

                    // Last: the shell started offline.
                    _main.CurrentScreen = _screens.CreateShell(_main, offline: true);
                    // Waits 1500 ms, like the first shell frame, since this offline shell is
                    // created fresh for the frame.
                    await Shot(dir, prefix + "-08-offline", report, () => overlapCount++, settleMs: 1500);
                }
            }

            // overlaps.txt is written once, after all eight combinations, with either the fixed
            // clean message or every frame's findings in run order.
            await File.WriteAllTextAsync(Path.Combine(dir, "overlaps.txt"),
                overlapCount == 0 ? "No overlapping elements and no cut text found.\n" : report.ToString());
            // App.UnhandledErrors is read as a running total for the process, so the count here
            // covers errors from every frame of every combination.
            Log.Information("Screenshots done, {Count} screens with overlaps, {Errors} UI errors",
                overlapCount, App.UnhandledErrors);
            // UI errors are checked before overlaps, so a run with both returns 3, and error.txt
            // then holds only the count.
            if (App.UnhandledErrors > 0)
            {
                await File.WriteAllTextAsync(Path.Combine(dir, "error.txt"),
                    $"{App.UnhandledErrors} unhandled UI exceptions; see logs.\n");
                return 3;
            }
            return overlapCount == 0 ? 0 : 2;
        }
        catch (Exception ex)
        {
            // An unhandled throw is exit 1, "could not capture", and need not be a UI exception.
            Log.Fatal(ex, "Screenshot run failed");
            // Written into the same dir as the shots, so a failed run leaves its exception text
            // next to any PNGs already saved.
            await File.WriteAllTextAsync(Path.Combine(dir, "error.txt"), ex.ToString());
            return 1;
        }
    }

    // Content: ads, music, notifications and sets-reps.

    private async Task ContentShots(ShellViewModel shell, string dir, string prefix, StringBuilder report, Action onOverlap)
    {
        // The v1 pages come first through normal navigation; the v2 pages below are built on a
        // separate ContentServices and swapped in by ShowPage.
        shell.NavigateTo("advertisements");
        await Shot(dir, prefix + "-09-ads", report, onOverlap, settleMs: 800);

        shell.NavigateTo("notifications");
        await Shot(dir, prefix + "-14-notify", report, onOverlap, settleMs: 800);

        shell.NavigateTo("setsReps");
        await Shot(dir, prefix + "-17-sets", report, onOverlap, settleMs: 800);

        // One ContentServices instance, built on the demo content API with V2 flags, is shared by
        // the four v2 pages below.
        var flags = new FeatureFlags(ApiFlavor.V2);
        var content = new ContentServices(new DemoContentApi(flags), new SilentContentPrompts(), new SilentAudioPlayer(), flags, TimeProvider.System);

        // Ads on the v2 model.
        var ads = new AdvertisementsViewModel(content, _session, _loc);
        // The menu key makes the shell navigate to the v1 page first; ShowPage then replaces it
        // with this page and disposes the page the navigation created.
        await ShowPage(shell, ads, ads.LoadAsync(), "advertisements");
        await Shot(dir, prefix + "-10-ads-v2", report, onOverlap, settleMs: 800);

        // The add form.
        ads.AddCommand.Execute(null);
        // AddCommand runs on the page already shown, so no load or navigation happens before this
        // frame.
        await Shot(dir, prefix + "-11-ad-form", report, onOverlap, settleMs: 800);

        // Music on the v2 model.
        var music = new MusicViewModel(content, _session, _loc);
        // No menu key is given, so the ads page is replaced and disposed directly, without a
        // navigation first.
        await ShowPage(shell, music, music.LoadAsync());
        await Shot(dir, prefix + "-12-music-v2", report, onOverlap, settleMs: 800);

        // The edit form of the first row that can be managed.
        music.EditCommand.Execute(music.Rows.FirstOrDefault(r => r.CanManage));
        // When no row has CanManage, null is passed to EditCommand.
        await Shot(dir, prefix + "-13-music-form", report, onOverlap, settleMs: 800);

        // Compose preview: audience, scheduling, then the phone picker.
        var notify = new NotificationsViewModel(content, _session, _loc);
        // No load is awaited for this page; the compose form is filled by hand below.
        await ShowPage(shell, notify, Task.CompletedTask, "notifications");
        var send = notify.Send;
        // The title and message follow the current language, so the frame shows text in the script
        // under test.
        send.Title = _loc.Language == "ar" ? "عطلة يوم الجمعة" : "Closed on Friday";
        send.Message = _loc.Language == "ar"
            ? "النادي مغلق يوم الجمعة القادم للصيانة."
            : "The gym is closed next Friday for maintenance.";
        // First throws when no audience has the value players, which would end the run with exit
        // 1.
        send.SelectAudienceCommand.Execute(send.Audiences.First(a => a.Value == "players"));
        await send.SearchPlayersCommand.ExecuteAsync(null);
        // A player is added only when the search returned results, so an empty search still yields
        // a frame.
        if (send.PlayerResults.Count > 0) send.AddPlayerCommand.Execute(send.PlayerResults[0]);
        send.Schedule = true;
        await Shot(dir, prefix + "-15-notify-v2", report, onOverlap, settleMs: 800);

        notify.ShowHistoryTabCommand.Execute(null);
        await Shot(dir, prefix + "-16-notify-history", report, onOverlap, settleMs: 800);

        // Scheme builder: load, presets, and the add form.
        var sets = new SetsRepsViewModel(content, _session, _loc);
        await ShowPage(shell, sets, sets.LoadAsync(), "setsReps");
        await Shot(dir, prefix + "-18-sets-v2", report, onOverlap, settleMs: 800);
        // The preset string is passed as the command parameter; the form it opens is what frame 19
        // captures.
        sets.AddFromPresetCommand.Execute("15-12-10-8");
        await Shot(dir, prefix + "-19-scheme-form", report, onOverlap, settleMs: 800);

        // Dispose the last page before the shell does.
        (shell.CurrentPage as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Builds a separate V2 shell with the real _auth and a V2 PageFactory, shows it, captures
    /// subscriptions, invoices and the plan page, then disposes it.
    /// </summary>
    private async Task BillingV2Shots(string dir, string prefix, StringBuilder report, Action onOverlap)
    {
        var flags = new FeatureFlags(ApiFlavor.V2);
        var factory = new PageFactory(
            _api, _session, _loc, _launcher, TimeProvider.System, members: null, _billing, flags, _docs);
        var shell = new ShellViewModel(_session, _auth, _loc, _settings, _theme, flags, factory, _main);
        _main.CurrentScreen = shell;

        shell.NavigateTo(NavKeys.Subscriptions);
        await Shot(dir, prefix + "-20-v2-subscriptions", report, onOverlap, settleMs: 1200);
        // The dialog frames need a row to act on, so they are skipped when the page is not a
        // SubscriptionsViewModel or has no rows.
        if (shell.CurrentPage is SubscriptionsViewModel subs && subs.Rows.Count > 0)
        {
            subs.RenewCommand.Execute(subs.Rows[0]);
            await Shot(dir, prefix + "-21-v2-renew-billing", report, onOverlap, settleMs: 500);
            // Each dialog is closed before the next one opens, so only one is on screen per frame.
            subs.CloseDialog();

            subs.DeleteCommand.Execute(subs.Rows[0]);
            await Shot(dir, prefix + "-22-v2-delete-confirm", report, onOverlap, settleMs: 500);
            subs.CloseDialog();
        }

        shell.NavigateTo(NavKeys.Invoices);
        await Shot(dir, prefix + "-23-v2-invoices", report, onOverlap, settleMs: 800);
        if (shell.CurrentPage is InvoicesViewModel invoices)
        {
            // Opens invoice 91 by id; the detail frames below are taken only if Detail is set
            // afterwards.
            invoices.OpenInvoice(91);
            await Shot(dir, prefix + "-24-v2-invoice", report, onOverlap, settleMs: 800);
            if (invoices.Detail is { } detail)
            {
                detail.RecordPaymentCommand.Execute(null);
                await Shot(dir, prefix + "-25-v2-record-payment", report, onOverlap, settleMs: 500);
                detail.CloseDialog();

                // FirstOrDefault passes null when no payment can be voided.
                detail.VoidPaymentCommand.Execute(detail.Payments.FirstOrDefault(p => p.CanVoid));
                await Shot(dir, prefix + "-26-v2-void-payment", report, onOverlap, settleMs: 500);
                detail.CloseDialog();

                // Back returns to the invoice list before the new-invoice dialog opens.
                detail.BackCommand.Execute(null);
            }

            invoices.NewInvoiceCommand.Execute(null);
            await Shot(dir, prefix + "-27-v2-new-invoice", report, onOverlap, settleMs: 500);
            invoices.CloseDialog();
        }

        shell.NavigateTo(NavKeys.MySubscription);
        await Shot(dir, prefix + "-28-v2-my-plan", report, onOverlap, settleMs: 800);

        // Disposed here because nothing else holds this shell; _main.CurrentScreen still points at
        // it until frame 34 replaces it.
        shell.Dispose();
    }

    /// <summary>
    /// Courses: the list, the builder and its preview, assignment and the add form, then the
    /// same library on a V2-flavour course service.
    /// </summary>
    private async Task CourseShots(
        ShellViewModel shell, string dir, string prefix, StringBuilder report, Action onOverlap)
    {
        shell.NavigateTo(NavKeys.Courses);
        await Shot(dir, prefix + "-09-courses", report, onOverlap, settleMs: 800);

        if (shell.CurrentPage is CoursesViewModel list)
        {
            // The builder returned by Open is awaited through LoadAsync before its first frame.
            var builder = list.Open(1);
            await builder!.LoadAsync();
            await Shot(dir, prefix + "-10-course-builder", report, onOverlap, settleMs: 800);

            builder.SelectTabCommand.Execute("preview");
            await Shot(dir, prefix + "-11-course-preview", report, onOverlap, settleMs: 800);

            // The builder panel is closed before Assign opens the assignment panel on the first
            // row, or with null when the list is empty.
            list.ClosePanel();
            list.Assign(list.Rows.FirstOrDefault());
            if (list.Panel is AssignCourseViewModel assign)
            {
                await assign.Players.SearchAsync();
                // Take(2).ToList() copies the first two results before picking, so Pick can change
                // Results without disturbing the loop.
                foreach (var player in assign.Players.Results.Take(2).ToList())
                    assign.Players.Pick(player);
            }
            await Shot(dir, prefix + "-12-course-assign", report, onOverlap, settleMs: 500);

            list.Add();
            await Shot(dir, prefix + "-13-course-form", report, onOverlap, settleMs: 500);
            list.ClosePanel();

            // A second CoursesViewModel on a V2 CourseService is set as the shell's page directly,
            // without navigation, and loaded after it is shown.
            var serviceV2 = new CourseService(_training, new FeatureFlags(ApiFlavor.V2));
            var listV2 = new CoursesViewModel(serviceV2, _loc, _confirm, _documents, _session);
            shell.CurrentPage = listV2;
            await listV2.LoadAsync();
            await Shot(dir, prefix + "-14-courses-v2", report, onOverlap, settleMs: 800);

            // The second day moved up, when the course has one.
            var builderV2 = listV2.Open(1);
            await builderV2!.LoadAsync();
            // Only a course with at least two days can move its second day up; with one day the
            // frame is taken unchanged.
            if (builderV2.Builder.Days.Count > 1)
                builderV2.Builder.Days[1].MoveUpCommand.Execute(null);
            await Shot(dir, prefix + "-15-course-builder-v2", report, onOverlap, settleMs: 800);

            // The exercise picker opened from the first muscle.
            builderV2.Builder.Days.SelectMany(d => d.Muscles).FirstOrDefault()?.AddExerciseCommand.Execute(null);
            await Shot(dir, prefix + "-16-exercise-picker", report, onOverlap, settleMs: 800);
            builderV2.Builder.Discard();
        }
    }

    /// <summary>
    /// Debts, hand payments, sales, purchases and the cash summary.
    /// </summary>
    private async Task FinanceShots(
        ShellViewModel shell, string dir, string prefix, StringBuilder report, Action onOverlap)
    {
        // Debts: an expanded row with payments, and the filter drawer.
        shell.NavigateTo(NavKeys.Debts);
        await Shot(dir, prefix + "-10-debts", report, onOverlap, settleMs: 900);
        if (shell.CurrentPage is DebtsViewModel debts)
        {
            // The first row with payments is expanded, if any, and the filter drawer opened, so
            // one frame shows both.
            var withPayments = debts.Rows.FirstOrDefault(r => r.HasPayments);
            if (withPayments is not null)
                withPayments.IsExpanded = true;
            debts.IsFilterOpen = true;
            await Shot(dir, prefix + "-11-debts-filter-expanded", report, onOverlap, settleMs: 500);
            // Closed again before the form frames that follow.
            debts.IsFilterOpen = false;

            // An empty save shows the form's field errors.
            debts.AddCommand.Execute(null);
            // Save runs only when Editor is a DebtFormViewModel; saving the untouched form is what
            // brings up the errors in frame 12.
            if (debts.Editor is DebtFormViewModel debtForm) await debtForm.SaveCommand.ExecuteAsync(null);
            await Shot(dir, prefix + "-12-debt-form-errors", report, onOverlap, settleMs: 500);

            // Pay opens on the first payable row; when none can be paid, the frame shows the page
            // without it.
            if (debts.Rows.FirstOrDefault(r => r.CanPay) is { } owing) debts.PayCommand.Execute(owing);
            await Shot(dir, prefix + "-13-debt-pay", report, onOverlap, settleMs: 500);

            if (debts.Rows.FirstOrDefault() is { } firstRow) debts.DeleteCommand.Execute(firstRow);
            await Shot(dir, prefix + "-14-debt-confirm", report, onOverlap, settleMs: 500);
            // Confirm?. cancels the delete confirmation only when one is open, instead of
            // accepting it.
            debts.Confirm?.CancelCommand.Execute(null);
        }

        shell.NavigateTo(NavKeys.HandPays);
        await Shot(dir, prefix + "-15-hand-pays", report, onOverlap, settleMs: 900);
        if (shell.CurrentPage is HandPaysViewModel handPays)
        {
            handPays.AddCommand.Execute(null);
            await Shot(dir, prefix + "-16-hand-pay-form", report, onOverlap, settleMs: 700);
        }

        shell.NavigateTo(NavKeys.Sales);
        await Shot(dir, prefix + "-17-sales", report, onOverlap, settleMs: 900);
        if (shell.CurrentPage is LedgerViewModel ledger)
        {
            ledger.AddCommand.Execute(null);
            await Shot(dir, prefix + "-18-sale-form", report, onOverlap, settleMs: 500);
        }
        shell.NavigateTo(NavKeys.Purchases);
        await Shot(dir, prefix + "-19-purchases", report, onOverlap, settleMs: 900);

        shell.NavigateTo(NavKeys.CashSummary);
        await Shot(dir, prefix + "-20-cash-summary", report, onOverlap, settleMs: 1200);
        // The bottom of the page.
        ScrollPageToEnd<CashSummaryView>();
        await Shot(dir, prefix + "-20b-cash-summary-end", report, onOverlap, settleMs: 600);
    }

    /// <summary>Cards, days, muscles and exercises on both models, then the menu search.</summary>
    private async Task LibraryShots(
        ShellViewModel shell, string dir, string prefix, StringBuilder report, Action onOverlap)
    {
        // NavigateTo returns a bool; the frames run only when navigation succeeded and the page
        // has the expected type.
        if (shell.NavigateTo(NavKeys.Cards) && shell.CurrentPage is CardsViewModel cards)
        {
            await Shot(dir, prefix + "-20-cards", report, onOverlap, settleMs: 800);

            // A new card saved with Days set to 0.
            cards.AddCommand.Execute(null);
            if (cards.Form is { } cardForm)
            {
                // Days is a string field; 0 is entered and saved to bring up the form's error for
                // it.
                cardForm.Days = "0";
                await cardForm.SaveCommand.ExecuteAsync(null);
            }
            await Shot(dir, prefix + "-21-card-form-errors", report, onOverlap, settleMs: 800);
        }

        if (shell.NavigateTo(NavKeys.Days))
            await Shot(dir, prefix + "-22-days", report, onOverlap, settleMs: 800);

        if (shell.NavigateTo(NavKeys.Muscles) && shell.CurrentPage is NameLibraryViewModel muscles)
        {
            await Shot(dir, prefix + "-23-muscles", report, onOverlap, settleMs: 800);
            // With no rows, null reaches EditCommand.
            muscles.EditCommand.Execute(muscles.Rows.FirstOrDefault());
            await Shot(dir, prefix + "-24-muscle-form", report, onOverlap, settleMs: 800);
        }

        if (shell.NavigateTo(NavKeys.Trainings) && shell.CurrentPage is TrainingsViewModel trainings)
        {
            await Shot(dir, prefix + "-25-trainings", report, onOverlap, settleMs: 800);

            // A row with more details, expanded.
            trainings.Rows.FirstOrDefault(r => r.HasMore)?.ToggleDetailsCommand.Execute(null);
            await Shot(dir, prefix + "-26-trainings-more", report, onOverlap, settleMs: 600);

            trainings.AddCommand.Execute(null);
            // The blank form is saved unchanged, so the frame shows its field errors.
            if (trainings.Form is ElmeRo.Core.ViewModels.Content.ExerciseFormViewModel blank) await blank.SaveCommand.ExecuteAsync(null);
            await Shot(dir, prefix + "-27-training-form", report, onOverlap, settleMs: 800);
        }

        // The same pages on the v2 model.
        var flags = new FeatureFlags(ApiFlavor.V2);
        var content = new ContentServices(new DemoContentApi(flags), new SilentContentPrompts(), new SilentAudioPlayer(), flags, TimeProvider.System);

        // The v2 days and trainings pages share one V2 ContentServices and replace the v1 pages
        // through ShowPage, which disposes each previous page.
        var daysV2 = new NameLibraryViewModel(content, _session, _loc, NameLibrary.Days);
        await ShowPage(shell, daysV2, daysV2.LoadAsync(), NavKeys.Days);
        await Shot(dir, prefix + "-28-days-v2", report, onOverlap, settleMs: 800);

        var trainingsV2 = new TrainingsViewModel(content, _session, _loc, _launcher);
        await ShowPage(shell, trainingsV2, trainingsV2.LoadAsync(), NavKeys.Trainings);
        await Shot(dir, prefix + "-29-trainings-v2", report, onOverlap, settleMs: 800);

        trainingsV2.EditCommand.Execute(trainingsV2.Rows.FirstOrDefault());
        if (trainingsV2.Form is ElmeRo.Core.ViewModels.Content.ExerciseFormViewModel form)
        {
            // Muscles are loaded before saving, so the form's lists are filled when the error
            // frame is taken.
            await form.LoadMusclesAsync();
            // A video URL that is not a link, saved to show its error.
            form.VideoUrl = "not a link";
            await form.SaveCommand.ExecuteAsync(null);
        }
        await Shot(dir, prefix + "-30-exercise-form-v2", report, onOverlap, settleMs: 800);
        // The bottom of the form.
        ScrollToEnd();
        await Shot(dir, prefix + "-30b-exercise-form-v2-end", report, onOverlap, settleMs: 600);

        (trainingsV2.Form as ElmeRo.Core.ViewModels.Content.ExerciseFormViewModel)?.CancelCommand.Execute(null);
        // The exercise form is cancelled first, so the import view is the form on screen.
        trainingsV2.ImportPlatformCommand.Execute(null);
        if (trainingsV2.Form is PlatformImportViewModel import)
        {
            await import.LoadAsync();
            // The first two rows, or fewer when the import list is shorter, are marked as picked.
            foreach (var row in import.Rows.Take(2))
                row.IsPicked = true;
        }
        await Shot(dir, prefix + "-31-platform-import", report, onOverlap, settleMs: 800);

        (shell.CurrentPage as IDisposable)?.Dispose();

        // The menu search, and its no-results state.
        shell.NavigateTo(NavKeys.Overview);
        // The search text depends on the language; frame 32 shows the filtered menu and frame 33
        // the no-match state.
        shell.MenuSearch = _loc.Language == "ar" ? "الا" : "s";
        await Shot(dir, prefix + "-32-menu-search", report, onOverlap, settleMs: 800);
        shell.MenuSearch = "zzz";
        await Shot(dir, prefix + "-33-menu-search-empty", report, onOverlap, settleMs: 500);
        // Cleared so the groups after this one see the full menu.
        shell.MenuSearch = "";
    }

    /// <summary>Account pages and security pages, on both models.</summary>
    private async Task AccountAndSecurityShots(
        string dir, string prefix, ShellViewModel shell, StringBuilder report, Action onOverlap)
    {
        // The v1 gym profile and profile pages.
        shell.NavigateTo(NavKeys.GymProfile);
        await Shot(dir, prefix + "-09-gym-profile", report, onOverlap, settleMs: 900);

        shell.NavigateTo(NavKeys.Profile);
        await Shot(dir, prefix + "-10-profile", report, onOverlap, settleMs: 900);

        // v1: the audit log's upgrade notice.
        var clock = TimeProvider.System;
        // The with expression builds a copy of the services with the Legacy flavour, so the page
        // takes its v1 path and shows the upgrade notice.
        var v1Gated = _services with { Flags = new FeatureFlags(ApiFlavor.Legacy) };
        var upgrade = new AuditLogViewModel(v1Gated, _loc, clock);
        // Shown without LoadAsync; the frame captures the page as constructed on the Legacy flags.
        shell.CurrentPage = upgrade;
        await Shot(dir, prefix + "-11-audit-upgrade", report, onOverlap, settleMs: 500);

        // v2: table columns, then the detail form.
        // Pages built from these services take the v2 path.
        var v2Services = _services with { Flags = new FeatureFlags(ApiFlavor.V2) };
        var audit = new AuditLogViewModel(v2Services, _loc, clock);
        // Loaded before it becomes the shell's page, so its rows exist before the first frame and
        // before Rows.First() below, which throws on an empty list.
        await audit.LoadAsync();
        shell.CurrentPage = audit;
        await Shot(dir, prefix + "-12-audit-log", report, onOverlap, settleMs: 900);
        // The end of the table.
        ScrollToEnd();
        await Shot(dir, prefix + "-12b-audit-log-table", report, onOverlap, settleMs: 600);
        await audit.OpenEntryAsync(audit.Rows.First());
        await Shot(dir, prefix + "-13-audit-detail", report, onOverlap, settleMs: 800);

        // Sessions, both tabs, and one row's session detail.
        var sessions = new SessionsViewModel(v2Services, _loc, clock);
        await sessions.LoadAsync();
        shell.CurrentPage = sessions;
        await Shot(dir, prefix + "-14-sessions-people", report, onOverlap, settleMs: 900);

        // Tab 1 holds the sign-ins list; LoadSessionsAsync is called by hand with resetPage false
        // right after switching.
        sessions.SelectedTab = 1;
        await sessions.LoadSessionsAsync(resetPage: false);
        await Shot(dir, prefix + "-15-sessions-sign-ins", report, onOverlap, settleMs: 800);

        // Skip(1).First() opens the second session; fewer than two sessions throws and ends the
        // run with exit 1.
        await sessions.ViewSessionAsync(sessions.Sessions.Skip(1).First());
        await Shot(dir, prefix + "-16-session-detail", report, onOverlap, settleMs: 800);
        // Disposed once its frames are taken; the gym page replaces it as the shell page next.
        sessions.Dispose();

        // The v2 gym profile and profile, driven directly with validation errors showing.
        var gym = new GymProfileViewModel(_api, _session, v2Services, _launcher, _loc, clock);
        // Loaded before the fields are overwritten, so the frame shows the loaded profile with
        // only Name and Lat changed.
        await gym.LoadAsync();
        gym.Name = "";                  // every rule at once
        gym.Lat = "95";
        gym.Validate();
        shell.CurrentPage = gym;
        await Shot(dir, prefix + "-17-gym-profile-v2-errors", report, onOverlap, settleMs: 900);

        var profile = new ProfileViewModel(_api, _session, v2Services, _loc, clock);
        await profile.LoadAsync();
        // The confirmation differs from the new password, so ValidatePassword sees a mismatch in
        // the same frame as any rule the new password breaks.
        profile.NewPassword = "Abcdef1";
        profile.ConfirmPassword = "x";
        profile.ValidatePassword();
        shell.CurrentPage = profile;
        await Shot(dir, prefix + "-18-profile-v2", report, onOverlap, settleMs: 900);
        // The devices part is captured by scrolling the inner page to its end.
        ScrollToEnd();
        await Shot(dir, prefix + "-18b-profile-devices", report, onOverlap, settleMs: 600);
        profile.Dispose();
    }

    /// <summary>
    /// Scrolls the page inside the inner AnimatedContentControl to its end.
    /// </summary>
    private void ScrollToEnd()
    {
        // The first AnimatedContentControl found from the root is the outer one; the scroller is
        // looked for only inside the next one nested within it, and nothing scrolls when either
        // level is missing.
        var outer = FindDescendant<AnimatedContentControl>(_window.Root);
        var inner = outer is null ? null : FindDescendant<AnimatedContentControl>(outer);
        if (inner is not null)
            FindDescendant<ScrollViewer>(inner)?.ScrollToEnd();
    }

    /// <summary>Members, staff and the trash, on both models.</summary>
    private async Task MembersShotsAsync(
        ShellViewModel shell, string dir, string prefix, StringBuilder report, Action onOverlap)
    {
        // ---- v1 ----

        if (shell.NavigateTo(NavKeys.Players) && shell.CurrentPage is PlayersViewModel players)
        {
            await Shot(dir, prefix + "-10-players", report, onOverlap, settleMs: 900);

            // First throws if the view key is missing, which ends the run with exit 1.
            await players.SelectViewCommand.ExecuteAsync(players.Views.First(v => v.Key == "expired"));
            await Shot(dir, prefix + "-11-players-expired", report, onOverlap, settleMs: 500);

            await players.SelectViewCommand.ExecuteAsync(players.Views.First(v => v.Key == "deleted"));
            await Shot(dir, prefix + "-12-players-deleted", report, onOverlap, settleMs: 500);

            // Back on the first view before opening the first row's member; Rows[0] throws on an
            // empty list.
            await players.SelectViewCommand.ExecuteAsync(players.Views[0]);
            await players.OpenAsync(players.List.Rows[0].Member);
            await Shot(dir, prefix + "-13-player-info", report, onOverlap, settleMs: 500);

            if (players.Panel is PlayerDetailViewModel detail)
            {
                // Tabs that the detail does not offer are skipped, so their files are absent
                // rather than failing the run.
                foreach (var key in new[] { "subscriptions", "debts", "weight" })
                {
                    var tab = detail.Tabs.FirstOrDefault(t => t.Key == key);
                    if (tab is not null)
                    {
                        await detail.SelectTabCommand.ExecuteAsync(tab);
                        await Shot(dir, prefix + "-14-player-" + key, report, onOverlap,
                            settleMs: key == "weight" ? 900 : 500);
                    }
                }
            }

            // The detail panel is closed before AddCommand, so only the add form is open in frame
            // 15.
            players.ClosePanel();
            players.AddCommand.Execute(null);
            await Shot(dir, prefix + "-15-player-add", report, onOverlap, settleMs: 500);

            // An empty save shows the form's field errors.
            if (players.Panel is PlayerFormViewModel form)
            {
                await form.SaveCommand.ExecuteAsync(null);
                await Shot(dir, prefix + "-16-player-add-errors", report, onOverlap, settleMs: 500);
            }

            players.ClosePanel();
        }

        if (shell.NavigateTo(NavKeys.Staff) && shell.CurrentPage is StaffViewModel staff)
        {
            await Shot(dir, prefix + "-20-staff", report, onOverlap, settleMs: 900);
            staff.AddCommand.Execute(null);
            await Shot(dir, prefix + "-21-staff-add", report, onOverlap, settleMs: 500);
            staff.ClosePanel();

            var gone = staff.Tabs.FirstOrDefault(t => t.Key == "deleted");
            if (gone is not null)
            {
                await staff.SelectTabCommand.ExecuteAsync(gone);
                await Shot(dir, prefix + "-22-staff-deleted", report, onOverlap, settleMs: 500);
            }
        }

        // ---- v2 ----

        var v2Api = new DemoMembersApi(new FeatureFlags(ApiFlavor.V2));
        // A dev grant with an empty permission list, marked as fetched from the server, lets the v2
        // pages show every action without checking permissions.
        var devAccess = new FixedAccess(new Access(isDev: true, Array.Empty<string>(), fromServer: true));

        // Built by hand rather than through navigation so it can use the V2 demo API, the fixed
        // dev access and AutoDialogService; it is loaded after being shown.
        var v2Staff = new StaffViewModel(
            v2Api, devAccess, _session, _loc, new AutoDialogService(true), new NoFilePicker());
        shell.CurrentPage = v2Staff;
        await v2Staff.LoadAsync();

        var rolesTab = v2Staff.Tabs.FirstOrDefault(t => t.Key == "roles");
        if (rolesTab is not null)
        {
            await v2Staff.SelectTabCommand.ExecuteAsync(rolesTab);
            await Shot(dir, prefix + "-23-staff-roles-v2", report, onOverlap, settleMs: 500);

            // FirstOrDefault passes null when no role has CanEdit.
            v2Staff.EditRoleCommand.Execute(v2Staff.Roles.FirstOrDefault(r => r.CanEdit));
            await Shot(dir, prefix + "-24-role-form-v2", report, onOverlap, settleMs: 800);
            v2Staff.ClosePanel();
        }

        var v2Players = new PlayersViewModel(
            v2Api, devAccess, _session, _loc, new AutoDialogService(true), TimeProvider.System);
        shell.CurrentPage = v2Players;
        await v2Players.LoadAsync();
        // Rows[0] throws on an empty list; the first member's detail opens into Panel.
        await v2Players.OpenAsync(v2Players.List.Rows[0].Member);

        if (v2Players.Panel is PlayerDetailViewModel v2Detail)
        {
            var invoices = v2Detail.Tabs.FirstOrDefault(t => t.Key == "invoices");
            if (invoices is not null)
            {
                await v2Detail.SelectTabCommand.ExecuteAsync(invoices);
                await Shot(dir, prefix + "-17-player-invoices-v2", report, onOverlap, settleMs: 500);
            }
        }

        // Navigation replaces the hand-built v2 players page with the trashed users page.
        if (shell.NavigateTo(NavKeys.TrashedUsers))
            await Shot(dir, prefix + "-25-trashed-users", report, onOverlap, settleMs: 800);
    }

    /// <summary>Billing pages: subscriptions, their dialogs and filters, and the owner's plan.</summary>
    private async Task BillingShots(ShellViewModel shell, string dir, string prefix, StringBuilder report, Action onOverlap)
    {
        // The sidebar expanded again.
        shell.IsSidebarCollapsed = false;
        shell.NavigateTo(NavKeys.Subscriptions);
        await Shot(dir, prefix + "-09-subscriptions", report, onOverlap, settleMs: 800);

        // The dialog and filter frames need the page to be the billing subscriptions view model;
        // other pages get only the list frame.
        if (shell.CurrentPage is ElmeRo.Core.ViewModels.Billing.SubscriptionsViewModel subs)
        {
            subs.AddCommand.Execute(null);
            await Shot(dir, prefix + "-10-subscription-add", report, onOverlap, settleMs: 500);
            subs.CloseDialog();

            subs.IsFilterOpen = true;
            await Shot(dir, prefix + "-11-subscriptions-filters", report, onOverlap, settleMs: 500);

            // The expired tab is chosen by setting IsSelected; First throws if no tab has that
            // key.
            subs.Tabs.First(t => t.Key == "expired").IsSelected = true;
            await Shot(dir, prefix + "-12-subscriptions-expired", report, onOverlap, settleMs: 500);

            // The renew frame is taken only when the active rows are empty and expired rows exist
            // after the tab switch.
            if (subs.Rows.Count == 0 && subs.ExpiredRows.Count > 0)
            {
                subs.RenewExpiredCommand.Execute(subs.ExpiredRows[0]);
                await Shot(dir, prefix + "-13-subscription-renew", report, onOverlap, settleMs: 500);
                subs.CloseDialog();
            }
        }

        shell.NavigateTo(NavKeys.MySubscription);
        await Shot(dir, prefix + "-14-my-plan", report, onOverlap, settleMs: 800);
    }

    /// <summary>
    /// The load task is started by the caller when it evaluates the argument, before this method
    /// runs, and is awaited only after the swap. Example: ShowPage(shell, ads, ads.LoadAsync(),
    /// "advertisements") starts the load, navigates, swaps in ads, disposes the page the navigation
    /// made, then awaits the load.
    /// </summary>
    private static async Task ShowPage(ShellViewModel shell, object page, Task load, string? menuKey = null)
    {
        if (menuKey is not null) shell.NavigateTo(menuKey);
        var previous = shell.CurrentPage as IDisposable;
        shell.CurrentPage = page;
        // Disposed after the swap, so the shell never holds a disposed page.
        previous?.Dispose();
        await load;
    }

    /// <summary>
    /// Waits through Settle, then saves name.png when the root has a size and records any findings;
    /// onOverlap runs once per frame with findings, however many lines that frame adds.
    /// </summary>
    private async Task Shot(string dir, string name, StringBuilder report, Action onOverlap, int settleMs = 500)
    {
        await Settle(settleMs);
        Log.Information("Shot {Name} ({Errors} UI errors so far)", name, App.UnhandledErrors);

        var root = _window.Root;
        // Ceiling rounds fractional layout sizes up, e.g. 1279.5 becomes 1280, so the bitmap
        // covers the whole root.
        var width = (int)Math.Ceiling(root.ActualWidth);
        var height = (int)Math.Ceiling(root.ActualHeight);

        // Composite over the window's background, or white when it has none, so text
        // antialiasing is readable. Sizes are whole pixels so the render target can take the visual.
        if (width > 0 && height > 0)
        {
            // At 96 DPI one device-independent unit maps to one bitmap pixel, so the width and
            // height above match the layout sizes.
            var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);

            var background = new DrawingVisual();
            using (var dc = background.RenderOpen())
                dc.DrawRectangle(_window.Background ?? Brushes.White, null, new Rect(0, 0, width, height));

            // The background is rendered first and the root over it, so transparent areas take the
            // window brush.
            bmp.Render(background);
            bmp.Render(root);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            // An existing file of the same name is overwritten; the stream is disposed when the
            // method ends.
            await using var stream = File.Create(Path.Combine(dir, name + ".png"));
            encoder.Save(stream);
        }

        // Both scans run on every call, even when the root has no size and no PNG was written;
        // their findings are joined into one list, overlaps first.
        var problems = LayoutInspector.FindOverlaps(root, 2).Concat(LayoutInspector.FindCutText(root, 3)).ToList();
        if (problems.Count > 0)
        {
            onOverlap();
            // Each frame's block starts with its name line and indents every finding by two
            // spaces.
            report.AppendLine($"== {name}");
            foreach (var line in problems)
                report.AppendLine("  " + line);
        }

    }

    /// <summary>
    /// Renders two lines of text to a box too short for them and to one that grows with its text,
    /// and succeeds only if the cut-text scan reports the first and not the second.
    /// </summary>
    private bool CutTextCheckWorks()
    {
        // The test host goes into row 1 of the window's root, so the root must be a Grid; if it is
        // not, root is null, the check fails and RunAsync throws.
        var root = _window.Root as Grid;
        bool Reports(bool fixedHeight)
        {
            // A 200-wide box pinned to the top left holds two text lines of size 15 and 11; with
            // Height 20 the box is too short for them, with MinHeight 20 it can grow to fit them.
            var box = new Grid { Width = 200, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            if (fixedHeight) box.Height = 20; else box.MinHeight = 20;
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new TextBlock { Text = "ElmeRo", FontSize = 15, FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBlock { Text = "إدارة النادي", FontSize = 11 });
            box.Children.Add(panel);
            var host = new Border { Child = box, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            Grid.SetRow(host, 1);
            // Added to the live tree, so layout measures the text with the window's fonts and
            // settings.
            root!.Children.Add(host);
            try
            {
                root.UpdateLayout();
                // Only the host is scanned, not the whole window.
                return LayoutInspector.FindCutText(host, 3).Count > 0;
            }
            finally
            {
                // The finally removes the host and relays out even when the scan throws, so the
                // test box never appears in a screenshot.
                root.Children.Remove(host);
                root.UpdateLayout();
            }
        }

        // The fixed box is tested first; the growing box runs only when that one was reported, and
        // the result is true only when the first is reported and the second is not.
        return root is not null && Reports(fixedHeight: true) && !Reports(fixedHeight: false);
    }

    /// <summary>
    /// Finds the first TView from the root and scrolls the first ScrollViewer inside it to the end;
    /// nothing happens when either is missing.
    /// </summary>
    private void ScrollPageToEnd<TView>() where TView : DependencyObject
    {
        var view = FindDescendant<TView>(_window.Root);
        if (view is not null)
            FindDescendant<ScrollViewer>(view)?.ScrollToEnd();
    }

    /// <summary>
    /// The overview page goes through ScrollPage, which updates layout before scrolling to the end.
    /// </summary>
    private void ScrollPageToEnd() => ScrollPage<OverviewView>(fraction: 1.0);

    /// <summary>Scrolls the page of type <typeparamref name="TPage"/> to a fraction of its height.</summary>
    private void ScrollPage<TPage>(double fraction) where TPage : DependencyObject
    {
        var page = FindDescendant<TPage>(_window.Root);
        var scroller = page is null ? null : FindDescendant<ScrollViewer>(page);
        if (scroller is null) return;

        // UpdateLayout first, so ScrollableHeight reflects content laid out since the last pass.
        scroller.UpdateLayout();
        if (fraction >= 1.0)
        {
            scroller.ScrollToEnd();
            return;
        }
        // The offset is ScrollableHeight × fraction, e.g. 1200 × 0.45 = 540; fractions of 1.0 or
        // more took the ScrollToEnd branch above.
        scroller.ScrollToVerticalOffset(scroller.ScrollableHeight * fraction);
    }

    /// <summary>
    /// Lets the dispatcher go idle, waits, and lets it go idle again.
    /// </summary>
    private static async Task Settle(int ms)
    {
        // ApplicationIdle is below the layout and render priorities, so this resumes only after
        // pending layout and rendering are done; the delay gives time-based work room, and the
        // second yield lets anything it queued be processed.
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        await Task.Delay(ms);
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// The first descendant of type <typeparamref name="T"/>, depth-first.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject node) where T : DependencyObject
    {
        // Children are checked in order, each child before its own subtree, so the match nearest
        // the start of a pre-order walk wins; the node passed in is never matched itself.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is T match) return match;
            var nested = FindDescendant<T>(child);
            if (nested is not null) return nested;
        }
        return null;
    }

    /// <summary>Access that always returns the same grant.</summary>
    private sealed class FixedAccess : IAccessService
    {
        private readonly Access _access;

        public FixedAccess(Access access)
        {
            _access = access;
        }

        /// <summary>
        /// Each call returns a completed task with the same Access instance.
        /// </summary>
        public Task<Access> GetAsync(CancellationToken ct = default) => Task.FromResult(_access);

        /// <summary>
        /// Nothing to reset, since the grant never changes.
        /// </summary>
        public void Reset()
        {
        }
    }

    /// <summary>
    /// Rejects every sign-in the way the backend does for invalid credentials.
    /// </summary>
    private sealed class FailingAuth : IAuthService
    {
        /// <summary>
        /// The throw happens when LoginAsync is called, not when its task is awaited, because the
        /// expression body is not async; the error carries kind Server and status 400.
        /// </summary>
        public Task<LoginOutcome> LoginAsync(string phone, string password, CancellationToken ct = default) =>
            throw new ApiException(ApiErrorKind.Server, 400, "Login credentials are invalid.");

        /// <summary>
        /// Restore finds no session and logout completes at once, so only sign-in fails.
        /// </summary>
        public Task<RestoreOutcome> RestoreAsync(CancellationToken ct = default) =>
            Task.FromResult(RestoreOutcome.None);

        public Task LogoutAsync(CancellationToken ct = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Authentication that can switch gyms but completes no sign-in.
    /// </summary>
    private sealed class PlatformAuth : IAuthService
    {
        /// <summary>
        /// Reports gym switching as available, while LoginAsync below returns NotAllowed.
        /// </summary>
        public bool CanSwitchGym => true;

        public Task<LoginOutcome> LoginAsync(string phone, string password, CancellationToken ct = default) =>
            Task.FromResult(LoginOutcome.NotAllowed);

        public Task<RestoreOutcome> RestoreAsync(CancellationToken ct = default) =>
            Task.FromResult(RestoreOutcome.None);

        public Task LogoutAsync(CancellationToken ct = default) => Task.CompletedTask;
    }
}
