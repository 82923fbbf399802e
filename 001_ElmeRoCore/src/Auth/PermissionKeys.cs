namespace ElmeRo.Core.Auth;

/// <summary>
/// Permission keys. v1 hands over <b>roles</b>, v2 hands over <b>permissions</b>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Not every v2 endpoint has a permission key waiting for it.</b> 3.9 and the captain role
/// row expose no more keys: payment, subscription create/update, the remaining roles, profile
/// update, the floor plan, gym profile, devices and video subscription all pass without one on
/// v2 until the backend names one — see <c>ANDROID_GYM_V2_MIGRATION.md §3</c> and the
/// <c>elmero.md</c> handoff. When a key appears, map it here.
/// </para>
/// </remarks>
public static class PermissionKeys
{
    // ─── roles ──────────────────────────────────────────────────────────────────────────────
    public const string PlayersList     = "players list";
    /// <summary>
    /// These strings are the v2 permission keys themselves and are compared ordinally, so spelling
    /// and case have to match the server exactly.
    /// </summary>
    public const string PlayersView     = "view players";
    public const string PlayersCreate   = "create players";
    public const string PlayersUpdate   = "update players";
    public const string PlayersDelete   = "delete players";
    public const string PlayersRestore  = "restore players";
    public const string PlayersRemove   = "remove players from gym";
    public const string SubscriptionsList = "subscriptions list";
    public const string InvoicesList    = "invoices list";
    public const string DebtsList       = "debts list";
    public const string WeightsList     = "weight histories list";
    public const string StaffList       = "staff list";
    public const string StaffView       = "view staff";
    public const string StaffCreate     = "create staff";
    public const string StaffUpdate     = "update staff";
    public const string StaffDelete     = "delete staff";
    public const string StaffRestore    = "restore staff";
    public const string StaffAdmins     = "create gym admins";
    public const string RolesList       = "roles list";
    public const string RolesView       = "view roles";
    public const string RolesCreate     = "create roles";
    public const string RolesUpdate     = "update roles";
    public const string RolesDelete     = "delete roles";

    // ─── translation of a v1 role into the same keys ────────────────────────────────────────

    private static readonly string[] AdminLegacy =
    [
        PlayersList, PlayersView, PlayersCreate, PlayersUpdate, PlayersDelete, PlayersRestore, PlayersRemove,
        SubscriptionsList, InvoicesList, DebtsList, WeightsList, StaffList, StaffView, StaffCreate, StaffUpdate, StaffDelete,
        StaffRestore, StaffAdmins,
    ];

    /// <summary>
    /// Compared with admin, the captain list lacks delete, restore, invoices and every staff key;
    /// PlayersRemove stays in.
    /// </summary>
    private static readonly string[] CaptainLegacy =
    [
        PlayersList, PlayersView, PlayersCreate, PlayersUpdate, PlayersRemove,
        SubscriptionsList, DebtsList, WeightsList,
    ];

    /// <summary>The v2 keys an admin or captain role row used to grant; captain <b>not</b> deleting, <b>not</b> the finance trio, <b>not</b> staff.</summary>
    public static IReadOnlyList<string> Legacy(Role? role) => role switch
    {
        Role.Admin   => AdminLegacy,
        Role.Captain => CaptainLegacy,
        _            => [],
    };
}
