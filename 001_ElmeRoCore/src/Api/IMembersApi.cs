using ElmeRo.Core.Models;

namespace ElmeRo.Core.Api;

/// <summary>
/// Members and staff — the two CRUD triples the app has at this stage.
/// Both generations carry the same column contract, so selects, search, filters and the
/// add/edit/delete envelopes are declared once and differ only in their paths.
/// </summary>
public interface IMembersApi
{
    /// <summary>Which generation of the API the paths target — set by the server, not by the user.</summary>
    ApiFlavor Flavor { get; }

    // ----- Members (players) -----

    /// <summary>One page of 20 players for <paramref name="view"/>, with an optional name filter.</summary>
    Task<PageResult<Member>> PlayersAsync(PlayerView view, ListQuery query, CancellationToken ct = default);

    /// <summary>One player, for the person hub.</summary>
    Task<Member?> PlayerAsync(int id, CancellationToken ct = default);

    /// <summary>Create a player. Keys: name, phone, birthday, gender_id, city_id, number.</summary>
    Task CreatePlayerAsync(IReadOnlyDictionary<string, object> body, CancellationToken ct = default);

    /// <summary>
    /// Create a player with their first subscription in one round trip — v1 only, because
    /// legacy's <c>start_date</c> is captured on the person form. The v2 backend's
    /// subscription starts TODAY and would silently rewrite the chosen date, so v2 keeps the
    /// player-only create plus a separate subscribe step. Keys as
    /// <see cref="CreatePlayerAsync"/>.
    /// </summary>
    Task CreatePlayerWithSubscriptionAsync(
        IReadOnlyDictionary<string, object> body, int cardId, string startDate,
        CancellationToken ct = default);

    /// <summary>
    /// Update a player — omitted keys are left as they were. v1 returns <c>false</c> when
    /// the player id belongs to another gym, which the app must not swallow.
    /// </summary>
    Task UpdatePlayerAsync(int id, IReadOnlyDictionary<string, object> body, CancellationToken ct = default);

    /// <summary>Delete (soft-delete) a player.</summary>
    Task DeletePlayerAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Remove a player from the gym's own list without deleting a profile that is also
    /// registered by other gyms. v1 reports <c>false</c> when the player is not in this gym.
    /// </summary>
    Task RemovePlayerFromGymAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// One page of the soft-deleted players, searched by name on v1 — the v2 endpoint hands
    /// back every row. Ordered by id descending on both.
    /// </summary>
    Task<PageResult<Member>> DeletedPlayersAsync(ListQuery query, CancellationToken ct = default);

    /// <summary>
    /// Restore a soft-deleted player to the non-trashed list and remove that row from the
    /// trashed bucket. v1 reports <c>false</c> when the player is already active, which the
    /// confirmation flow must not describe as a successful restore.
    /// </summary>
    Task RestorePlayerAsync(int id, CancellationToken ct = default);

    /// <summary>The player's subscriptions — the list beside the date fields on the form.</summary>
    Task<IReadOnlyList<Subscription>> PlayerSubscriptionsAsync(int id, CancellationToken ct = default);

    /// <summary>The player's debts, unpaid first — the panel beneath the subscriptions.</summary>
    Task<IReadOnlyList<Debt>> PlayerDebtsAsync(int id, CancellationToken ct = default);

    /// <summary>The hub's progress tab — last 12 entries that carry a weight, oldest first.</summary>
    Task<IReadOnlyList<WeightEntry>> PlayerWeightsAsync(int id, CancellationToken ct = default);

    /// <summary>The player's invoices, each with its payments — the hub's fifth tab.</summary>
    Task<IReadOnlyList<Invoice>> PlayerInvoicesAsync(int id, CancellationToken ct = default);

    // ----- Shared lookups -----

    /// <summary>
    /// All cities sorted by name — shared by the player form, the staff form and the
    /// gym-profile form (city is a gym attribute).
    /// </summary>
    Task<IReadOnlyList<City>> CitiesAsync(CancellationToken ct = default);

    /// <summary>The caller's gym's card catalogue — the subscribe dialog's picker source.</summary>
    Task<IReadOnlyList<Card>> CardsAsync(CancellationToken ct = default);

    // ----- Staff (admins and captains) -----

    /// <summary>One page of the caller's gym's staff.</summary>
    Task<PageResult<Member>> StaffAsync(ListQuery query, CancellationToken ct = default);

    /// <summary>
    /// Create staff. <paramref name="roleId"/> must be a role of the caller's gym — the
    /// legacy role catalogue carries no gym column, so a foreign id would be accepted and
    /// leave the staff member with no visible permissions of their own.
    /// </summary>
    Task CreateStaffAsync(StaffKind kind, int? roleId,
        IReadOnlyDictionary<string, string> fields, ImageFile? image, CancellationToken ct = default);

    /// <summary>Update staff; omitted keys are left as they were.</summary>
    Task UpdateStaffAsync(int id,
        IReadOnlyDictionary<string, string> fields, ImageFile? image, CancellationToken ct = default);

    /// <summary>
    /// Assign a staff member's role — the v2 resource's dedicated route, so the write
    /// resolves the container tenant before touching the membership rows. On v1 role
    /// assignment is inseparable from the account write, so use
    /// <see cref="UpdateStaffAsync"/>.
    /// </summary>
    Task AssignStaffRoleAsync(int id, int roleId, CancellationToken ct = default);

    /// <summary>Delete a staff member.</summary>
    Task DeleteStaffAsync(int id, CancellationToken ct = default);

    // ----- Soft-deleted records: staff and platform users -----

    /// <summary>
    /// One page of the caller's gym's soft-deleted staff, searched by name / phone / email.
    /// </summary>
    Task<PageResult<Member>> DeletedStaffAsync(ListQuery query, CancellationToken ct = default);

    /// <summary>Restore a soft-deleted staff member — v1 <c>restoreUser: users/{id}/restore</c>.</summary>
    Task RestoreStaffAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// One page of soft-deleted platform users — v1 <c>trashedUsers</c>.
    /// </summary>
    Task<PageResult<Member>> TrashedUsersAsync(ListQuery query, CancellationToken ct = default);

    /// <summary>Restore a soft-deleted platform user — v1 <c>userRestore</c>.</summary>
    Task RestoreUserAsync(int id, CancellationToken ct = default);

    // ----- Role management (Captain+) -----

    /// <summary>All roles of the caller's gym; the captain role first when present.</summary>
    Task<IReadOnlyList<GymRole>> RolesAsync(CancellationToken ct = default);

    /// <summary>One role with its permission ids.</summary>
    Task<GymRole?> RoleAsync(int id, CancellationToken ct = default);

    /// <summary>The permission catalogue grouped by page. Empty when permissions are off.</summary>
    Task<IReadOnlyList<CatalogPage>> PermissionsCatalogAsync(CancellationToken ct = default);

    /// <summary>Create a role. Key: name; pages/fields as <c>pagesN[]</c>/<c>fieldsN[]</c>.</summary>
    Task CreateRoleAsync(IReadOnlyDictionary<string, object> body, CancellationToken ct = default);

    /// <summary>Update a role; <paramref name="body"/> carries the page/field selections.</summary>
    Task UpdateRoleAsync(int id, IReadOnlyDictionary<string, object> body, CancellationToken ct = default);

    /// <summary>Delete a role; memberships are optionally moved to another role first.</summary>
    Task DeleteRoleAsync(int id, int? reassignTo, CancellationToken ct = default);
}

/// <summary>Which list the player browser requests from the server — one request, not a filter.</summary>
public enum PlayerView
{
    /// <summary>Everyone, newest first.</summary>
    All,
    /// <summary>Subscription active and not yet expired — v2 excludes gym-paused rows.</summary>
    Active,
    /// <summary>Membership starting today — the server's local date.</summary>
    Today,
    /// <summary>Subscription window already over.</summary>
    Expired,
    /// <summary>Players with at least one unpaid debt.</summary>
    Debt,
}

/// <summary>Which half of the staff triple a create/update targets — the sheets differ only here.</summary>
public enum StaffKind
{
    /// <summary>A gym administrator.</summary>
    Admin,
    /// <summary>A gym captain.</summary>
    Captain,
}
