/*
 * Maps each nav key to a newly built page view-model and starts that page's load before handing it
 * to the shell. The optional service bundles passed to the constructor decide which keys get a
 * real screen: when a key's bundle is null, its case breaks out of the switch and the key ends at
 * ComingSoonViewModel. Statistics, prompts and file saving always have a value, because the
 * constructor fills each gap with a fallback. Billing, flags and documents are resolved lazily
 * through properties on each Create call. Every call also records the key on the page headers when
 * those services are present.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Navigation;
using ElmeRo.Core.Platform;
using ElmeRo.Core.Settings;
using ElmeRo.Core.Statistics;
using ElmeRo.Core.Training;
using ElmeRo.Core.ViewModels.Billing;
using ElmeRo.Core.ViewModels.Content;
using ElmeRo.Core.ViewModels.Finance;
using ElmeRo.Core.ViewModels.Members;

namespace ElmeRo.Core.ViewModels;

/// <summary>Turns a nav key into its view-model. Every route in <c>NavGroups</c> that has a native
/// screen resolves here; anything without one falls through to a "coming soon" page. Onto
/// <see cref="IPageFactory"/> so the shell shows a page for the whole catalogue without Core
/// knowing Android exists.</summary>
public sealed class PageFactory : IPageFactory
{
    /// <summary>
    /// These three are never null after construction, unlike the optional bundles below, because
    /// the constructor supplies a fallback for each one.
    /// </summary>
    private readonly IStatisticsService _stats;
    private readonly IUserPrompts _prompts;
    private readonly IFileSaver _files;
    private IElmeRoApi _api;
    private ISessionContext _session;
    private ILocalizer _loc;
    private IExternalLauncher _launcher;
    private TimeProvider _clock;
    /// <summary>
    /// The _members, _finance, _content and _services bundles each gate a group of keys: when one
    /// is null, all of its keys fall through to the coming-soon page.
    /// </summary>
    private MembersServices? _members;
    private IBillingApi? _billing;
    private FeatureFlags? _flags;
    private IDocumentService? _documents;
    private IFinanceApi? _finance;
    /// <summary>The instructor course services are built per gym — the instructor roster is
    /// gym-scoped — so the page can only be composed once the super admin has picked their gym.</summary>
    private TrainingPageFactory? _training;
    private ContentServices? _content;
    private PageServices? _services;

    public PageFactory(IElmeRoApi api, ISessionContext session, ILocalizer loc, IExternalLauncher launcher,
        TimeProvider clock, MembersServices? members = null, IBillingApi? billing = null,
        FeatureFlags? flags = null, IDocumentService? documents = null, IFinanceApi? finance = null,
        TrainingPageFactory? training = null, ContentServices? content = null, IStatisticsService? stats = null,
        IUserPrompts? prompts = null, IFileSaver? files = null, PageServices? services = null)
    {
        _api = api;
        _session = session;
        _loc = loc;
        _launcher = launcher;
        _clock = clock;
        _members = members;
        _billing = billing;
        _flags = flags;
        _documents = documents;
        _finance = finance;
        _training = training;
        _content = content;
        _services = services;
        // When no statistics service is passed, one is built from the main API. The API is reused
        // as the transport if it implements IApiTransport, otherwise an UnavailableTransport is
        // used, and Legacy flags are used if none were given.
        _stats = stats ?? new StatisticsService(api, api as IApiTransport ?? new UnavailableTransport(), session,
            flags ?? new FeatureFlags(ApiFlavor.Legacy), clock);
        // Without injected prompts, AutoPrompts is built with answer false. Without a saver, a
        // MemoryFileSaver with Cancel set is used. Both feed only the overview and statistics
        // pages.
        _prompts = prompts ?? new AutoPrompts(answer: false);
        _files = files ?? new MemoryFileSaver { Cancel = true };
    }

    /// <summary>The billing API — the one registered on its own, else the main API when it serves
    /// billing too, or a message naming what is missing.</summary>
    private IBillingApi Billing => _billing ?? _api as IBillingApi ?? throw new InvalidOperationException("No billing API registered");

    /// <summary>
    /// Returns a fresh Legacy FeatureFlags on each access when none was injected, so each billing
    /// page gets its own instance.
    /// </summary>
    private FeatureFlags Flags => _flags ?? new FeatureFlags(ApiFlavor.Legacy);

    /// <summary>
    /// Likewise, each access without an injected service builds a new RecordingDocumentService.
    /// </summary>
    private IDocumentService Documents => _documents ?? new RecordingDocumentService();

    public object Create(NavItem item)
    {
        // The key is recorded before the switch, so it is set even when the page ends up as coming
        // soon.
        if (_services?.Headers is { } headers)
            headers.Page = item.Key;
        switch (item.Key)
        {
            // Overview and statistics have no gate, because _stats always has a value.
            case "overview":
                var overview = new OverviewViewModel(_stats, _session, _loc, _clock, _prompts);
                overview.LoadAsync();
                return overview;
            case "statistics":
                var statistics = new Statistics.StatisticsViewModel(_stats, _session, _loc, _clock, _prompts, _files);
                statistics.LoadAsync();
                return statistics;
            case "players":
                if (_members is { } players)
                {
                    var page = new PlayersViewModel(players.Api, players.Access, _session, _loc, players.Dialogs, _clock);
                    page.LoadAsync();
                    return page;
                }
                break;
            case "staff":
                if (_members is { } staff)
                {
                    var page = new StaffViewModel(staff.Api, staff.Access, _session, _loc, staff.Dialogs, staff.Files, RefreshMeAsync);
                    page.LoadAsync();
                    return page;
                }
                break;
            case "trashedUsers":
                if (_members is { } trashed)
                {
                    var page = new TrashedUsersViewModel(trashed.Api, _session, _loc, trashed.Dialogs);
                    page.LoadAsync();
                    return page;
                }
                break;
            // Billing pages have no fallback to coming soon. If neither a separate billing API nor
            // an IBillingApi main API exists, the Billing getter throws InvalidOperationException
            // out of Create.
            case "subscriptions":
                var subscriptions = new SubscriptionsViewModel(Billing, _session, _loc, Flags, _clock, Documents);
                subscriptions.LoadAsync();
                return subscriptions;
            case "invoices":
                var invoices = new InvoicesViewModel(Billing, _session, _loc, Flags, _clock, Documents);
                invoices.LoadAsync();
                return invoices;
            case "mySubscription":
                var myPlan = new MyPlanViewModel(Billing, _session, _loc, Flags, _clock, Documents);
                myPlan.LoadAsync();
                return myPlan;
            // All finance keys share one IFinanceApi; Loaded starts the load through the
            // FinancePageViewModel base.
            case "debts":
                if (_finance is { } debts)
                    return Loaded(new DebtsViewModel(debts, _session, _loc));
                break;
            case "handPays":
                if (_finance is { } handPays)
                    return Loaded(new HandPaysViewModel(handPays, _session, _loc));
                break;
            case "sales":
                if (_finance is { } sales)
                    return Loaded(new LedgerViewModel(sales, _session, _loc, _clock, LedgerKind.Sales));
                break;
            case "purchases":
                if (_finance is { } purchases)
                    return Loaded(new LedgerViewModel(purchases, _session, _loc, _clock, LedgerKind.Purchases));
                break;
            case "cashSummary":
                if (_finance is { } cash)
                    return Loaded(new CashSummaryViewModel(cash, _session, _loc, _clock));
                break;
            // Course pages come from the per-gym TrainingPageFactory, so this key stays coming
            // soon until that factory is injected.
            case "courses":
                if (_training is { } training)
                {
                    var page = training.CreateCourses();
                    page.LoadAsync();
                    return page;
                }
                break;
            case "advertisements":
                if (_content is { } content) return LoadedContent(new AdvertisementsViewModel(content, _session, _loc));
                break;
            case "music":
                if (_content is { } music) return LoadedContent(new MusicViewModel(music, _session, _loc));
                break;
            case "setsReps":
                if (_content is { } setsReps) return LoadedContent(new SetsRepsViewModel(setsReps, _session, _loc));
                break;
            case "cards":
                if (_content is { } cards) return LoadedContent(new CardsViewModel(cards, _session, _loc));
                break;
            case "days":
                if (_content is { } days) return LoadedContent(new NameLibraryViewModel(days, _session, _loc, NameLibrary.Days));
                break;
            case "muscles":
                if (_content is { } muscles) return LoadedContent(new NameLibraryViewModel(muscles, _session, _loc, NameLibrary.Muscles));
                break;
            case "trainings":
                if (_content is { } trainings) return LoadedContent(new TrainingsViewModel(trainings, _session, _loc, _launcher));
                break;
            // Unlike the other content keys, this page is returned without a load being started
            // here.
            case "notifications":
                if (_content is { } notifications) return new NotificationsViewModel(notifications, _session, _loc);
                break;
            // _services backs the security and account keys; the account pages also take the main
            // API directly.
            case "auditLog":
                if (_services is { } audit)
                {
                    var page = new Security.AuditLogViewModel(audit, _loc, _clock);
                    page.LoadAsync();
                    return page;
                }
                break;
            case "sessions":
                if (_services is { } sessions)
                {
                    var page = new Security.SessionsViewModel(sessions, _loc, _clock);
                    page.LoadAsync();
                    return page;
                }
                break;
            case "gymProfile":
                if (_services is { } gymProfile)
                {
                    var page = new Account.GymProfileViewModel(_api, _session, gymProfile, _launcher, _loc, _clock);
                    page.LoadAsync();
                    return page;
                }
                break;
            case "profile":
                if (_services is { } profile)
                {
                    var page = new Account.ProfileViewModel(_api, _session, profile, _loc, _clock);
                    page.LoadAsync();
                    return page;
                }
                break;
        }
        // Reached both by keys with no case and by gated cases whose bundle was null.
        return new ComingSoonViewModel(item, _loc, _launcher);
    }

    /// <summary>After a password change the granted menus can change without the account changing,
    /// so the session's user is re-read from <c>/me</c>.</summary>
    private async Task RefreshMeAsync()
    {
        // With no current session there is nothing to update, so the refresh ends quietly. An
        // exception from GetMeAsync is not caught here and reaches whoever runs this callback.
        var session = _session.Current;
        if (session is null)
            return;
        var me = await _api.GetMeAsync();
        // The current session is replaced by session.WithUser built from the freshly read user.
        _session.Set(session.WithUser(me));
    }

    private static FinancePageViewModel Loaded(FinancePageViewModel page)
    {
        page.LoadAsync();
        return page;
    }

    /// <summary>The content lists start loading as soon as they are built.</summary>
    private static T LoadedContent<T>(T list) where T : class
    {
        // Each known content type starts its own LoadAsync; any other type passed in is returned
        // without a load started.
        switch (list)
        {
            case AdvertisementsViewModel x: x.LoadAsync(); break;
            case MusicViewModel x: x.LoadAsync(); break;
            case SetsRepsViewModel x: x.LoadAsync(); break;
            case CardsViewModel x: x.LoadAsync(); break;
            case NameLibraryViewModel x: x.LoadAsync(); break;
            case TrainingsViewModel x: x.LoadAsync(); break;
        }
        return list;
    }
}
