using ElmeRo.Core.Auth;

namespace ElmeRo.Core.Navigation;

/// <summary>
/// The single source of truth for which admin pages appear in the left rail.
/// </summary>
public static class NavCatalog
{
    /// <summary>
    /// Staff holds all three roles; entries gated on it are visible to every role the rail handles.
    /// </summary>
    private static readonly Role[] Staff = { Role.Dev, Role.Admin, Role.Captain };
    /// <summary>
    /// GymAdmin leaves out Captain, so entries gated on it are hidden from captains.
    /// </summary>
    private static readonly Role[] GymAdmin = { Role.Dev, Role.Admin };

    // Ungrouped top-of-rail entry.
    public static readonly NavItem Overview = new("overview", "Home24", "/", Staff, RequiresV2: false);

    // The signed-in staff member's own profile. Shown to all staff.
    public static readonly NavItem Profile = new("profile", "PersonCircle24", "/profile", Staff, RequiresV2: false);

    // The avatar popup's footer entries. Kept out of Sections; AllItems adds
    // them to the flat list.
    public static readonly IReadOnlyList<NavItem> AccountItems = new[] { Profile };

    // The six groups + the ungrouped entry:
    //   Members = players, staff, trashedUsers
    //   Finance = subscriptions, cards, invoices, debts, handPays, sales,
    //             purchases, cashSummary
    //   Training = courses, days, muscles, trainings, setsReps
    //   Content  = advertisements, music, notifications
    //   Gym      = statistics, gymProfile, mySubscription
    //   Security = auditLog, sessions
    public static readonly IReadOnlyList<NavSection> Sections = new[]
    {
        new NavSection("main", new[] { Overview }),
        new NavSection("members", new[]
        {
            new NavItem("players", "PersonRunning20", "/players", Staff, RequiresV2: false),
            new NavItem("staff", "PeopleTeam24", "/staff", GymAdmin, RequiresV2: false),
            new NavItem("trashedUsers", "Delete24", "/trashed-users", GymAdmin, RequiresV2: false),
        }),
        new NavSection("finance", new[]
        {
            new NavItem("subscriptions", "ReceiptMoney24", "/subscriptions", Staff, RequiresV2: false),
            new NavItem("cards", "Wallet24", "/cards", Staff, RequiresV2: false),
            new NavItem("invoices", "DocumentText24", "/invoices", Staff, RequiresV2: true),
            new NavItem("debts", "Money24", "/debts", Staff, RequiresV2: false),
            new NavItem("handPays", "MoneyHand24", "/hand-pays", Staff, RequiresV2: false),
            new NavItem("sales", "Cart24", "/sales", GymAdmin, RequiresV2: false),
            new NavItem("purchases", "Receipt24", "/purchases", GymAdmin, RequiresV2: false),
            new NavItem("cashSummary", "DataPie24", "/finance", GymAdmin, RequiresV2: false),
        }),
        new NavSection("training", new[]
        {
            new NavItem("courses", "CalendarLtr24", "/courses", Staff, RequiresV2: false),
            new NavItem("days", "CalendarDay24", "/days", Staff, RequiresV2: false),
            new NavItem("muscles", "Heart24", "/muscles", Staff, RequiresV2: false),
            new NavItem("trainings", "Dumbbell24", "/trainings", Staff, RequiresV2: false),
            new NavItem("setsReps", "TextNumberListLtr24", "/sets-reps", Staff, RequiresV2: false),
        }),
        new NavSection("content", new[]
        {
            new NavItem("advertisements", "Megaphone24", "/advertisements", Staff, RequiresV2: false, V2Roles: GymAdmin),
            new NavItem("music", "MusicNote224", "/music", GymAdmin, RequiresV2: true),
            new NavItem("notifications", "Alert24", "/notifications", Staff, RequiresV2: false),
        }),
        new NavSection("gym", new[]
        {
            new NavItem("statistics", "DataBarVertical24", "/statistics", Staff, RequiresV2: false),
            new NavItem("gymProfile", "Settings24", "/gym-profile", GymAdmin, RequiresV2: false),
            new NavItem("mySubscription", "Payment24", "/my-subscription", GymAdmin, RequiresV2: false),
        }),
        new NavSection("security", new[]
        {
            new NavItem("auditLog", "History24", "/audit-log", GymAdmin, RequiresV2: true),
            new NavItem("sessions", "Shield24", "/sessions", GymAdmin, RequiresV2: true),
        }),
    };

    /// Flat list of every navigable rail entry — for validating a restored
    /// tab set against the current role/API gate. Groups + standalones, plus
    /// the avatar-menu account entries (Profile), which aren't in Sections.
    public static IEnumerable<NavItem> AllItems =>
        Sections.SelectMany(s => s.Items).Concat(AccountItems);

    /// Strict role match; a v2-only entry additionally needs v2.
    public static bool Allows(NavItem item, Role? role, bool isV2)
    {
        // With no signed-in role nothing is allowed, including entries open to all staff.
        if (role is null) return false;
        // The per-version role set, as For uses, so on v2 a Captain is refused the advertisements entry.
        return item.RolesFor(isV2).Contains(role.Value) && (isV2 || !item.RequiresV2);
    }

    /// The rail as seen by `role` — sections (with the per-version role set)
    /// filtered by the strict role gate. `isV2` = version is v2. Sections left
    /// empty are dropped.
    public static IReadOnlyList<NavSection> For(Role? role, bool isV2)
    {
        // A null role yields an empty rail rather than null, so callers can enumerate without a
        // check.
        if (role is null) return Array.Empty<NavSection>();

        // Each section is copied with a filtered Items list; the shared Sections array is never
        // changed. Example: a Captain on a non-v2 server loses staff, trashedUsers, sales,
        // purchases, cashSummary and invoices, and the whole security section disappears because
        // it ends up empty.
        return Sections
            .Select(s => s with
            {
                Items = s.Items.Where(i => i.RolesFor(isV2).Contains(role.Value) && (isV2 || !i.RequiresV2)).ToList(),
            })
            .Where(s => s.Items.Count > 0)
            .ToList();
    }
}
