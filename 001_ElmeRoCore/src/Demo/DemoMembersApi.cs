/*
 * Implements IMembersApi entirely from static in-memory samples: players, staff, roles, cities,
 * cards and a permission catalog. Each read wraps a value in an already completed task, and each
 * create, update, delete, restore or assign call returns Task.CompletedTask without touching the
 * samples, so repeated reads show the same data. Players are built by the helper P, which derives
 * city, gender and creation stamp from the id, and list reads go through the member Page helper.
 * The static collections are shared by all instances; only Flavor depends on the injected
 * FeatureFlags.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Demo;

/// <summary>
/// ‎بيانات تجريبية للاعبين والموظفين والأدوار، بلا اتصال بالسيرفر.
/// عمليات الإضافة والتعديل والحذف لا تفعل شيئاً.
/// </summary>
public sealed class DemoMembersApi : IMembersApi
{
    /// <summary>
    /// Equals the Uuid of the first gym in DemoGymDirectory.Gyms; P stamps it as GymId on every
    /// player and debt it builds, so they all belong to that gym.
    /// </summary>
    private const string DemoGym = "00000000-0000-4000-8000-000000000001";
    private readonly FeatureFlags flags;
    public DemoMembersApi(FeatureFlags flags) => this.flags = flags;
    public ApiFlavor Flavor => flags.Flavor;

    /// <summary>
    /// Static initializers run in textual order, so Baghdad, Basra and Cards must stay above
    /// Players: P reads them, and if they were moved below, they would still be null when the
    /// player list is built, and Cards[0] would throw.
    /// </summary>
    private static readonly City Baghdad = new() { Id = 1, Name = "بغداد" };
    private static readonly City Basra = new() { Id = 2, Name = "البصرة" };
    private static readonly Card[] Cards =
    {
        new() { Id = 1, Name = "شهري", Price = "35000", Days = "30" },
        new() { Id = 2, Name = "3 أشهر", Price = "90000", Days = "90" },
    };

    /// <summary>
    /// Builds one sample player and derives the rest from id: id % 3 == 0 gives Basra, otherwise
    /// Baghdad; even ids are Female; CreatedAt uses month digit 1 + id % 9, always a single digit
    /// after the fixed 0, and day "1" followed by id % 9. Example: id 6 gives Basra, Female, month
    /// digit 7 and day 16. Each player gets exactly one subscription on the first card ending at
    /// end, so Subscriptions[0] always exists, and a debt only when debt is positive, with
    /// TotalPrice debt + 10000.
    /// </summary>
    private static Member P(int id, string name, string phone, string end, decimal debt, string? card = null)
    {
        return new()
        {
            Id = id, Name = name, Phone = phone, RuleId = 5, GymId = DemoGym, CityId = 1,
            City = id % 3 == 0 ? Basra : Baghdad,
            Gender = id % 2 == 0 ? "Female" : "Male", CardNumber = card,
            Birthday = "1998-04-12", Notes = id == 1 ? "يفضّل التمرين المسائي" : null,
            CreatedAt = $"2026-0{1 + id % 9}-1{id % 9} 10:00:00", UpdatedAt = "2026-11-10 09:00:00",
            Subscriptions = new List<Subscription>
            {
                new() { Id = id * 10, PlayerId = id, CardId = 1,
                        StartDate = "2026-10-20 08:00:00", ExpairDate = end, Card = Cards[0] },
            },
            Debts = debt > 0
                ? new List<Debt> { new() { Id = id, Price = debt, TotalPrice = debt + 10000,
                                            Details = "اشتراك شهري", GymId = DemoGym, PlayerId = id,
                                            CreatedAt = "2026-11-01 10:00:00" } }
                : new List<Debt>(),
        };
    }

    /// <summary>
    /// Card numbers are set for ids 1, 2, 4 and 5; ids 2, 3 and 6 carry debts, so PlayerView.Debt
    /// returns those three.
    /// </summary>
    private static readonly List<Member> Players = new()
    {
        P(1, "علي حسين كاظم", "07701234567", "2026-12-15 11:59:59", 0, "1001"),
        P(2, "زينب محمد علي", "07812345678", "2026-11-15 11:59:59", 15000, "1002"),
        P(3, "مصطفى عباس جاسم الموسوي", "07901112233", "2026-10-30 11:59:59", 25000),
        P(4, "سارة أحمد", "07705556677", "2027-01-20 11:59:59", 0, "1004"),
        P(5, "حيدر كريم", "07723334455", "2026-11-28 11:59:59", 0, "1005"),
        P(6, "نور الهدى سلام", "07834445566", "2026-09-01 11:59:59", 5000),
    };

    /// <summary>
    /// Staff set both the legacy Rule and the newer Role, and the two can differ: id 9 has Rule
    /// captain (3) but Role reception (11), the role whose LegacyRuleId is 3 in Roles.
    /// </summary>
    private static readonly List<Member> Staff = new()
    {
        new() { Id = 7, Name = "حسن علي", Phone = "07700000000", RuleId = 2,
                Rule = new Rule { Id = 2, Name = "admin" }, Gender = "Male", City = Baghdad, CityId = 1,
                CreatedAt = "2025-02-01 10:00:00",
                Role = new RoleRef { Id = 2, Name = "admin", Label = LocalText.Of("مدير النادي", "Gym admin"),
                                     IsSystem = true } },
        new() { Id = 8, Name = "كرار جبار", Phone = "07709998877", RuleId = 3,
                Rule = new Rule { Id = 3, Name = "captain" }, Gender = "Male", City = Baghdad, CityId = 1,
                CreatedAt = "2025-06-11 10:00:00",
                Role = new RoleRef { Id = 3, Name = "captain", Label = LocalText.Of("كابتن", "Captain"),
                                     IsSystem = true } },
        new() { Id = 9, Name = "مريم ستار", Phone = "07801231231", RuleId = 3,
                Rule = new Rule { Id = 3, Name = "captain" }, Gender = "Female", City = Basra, CityId = 2,
                CreatedAt = "2026-03-05 10:00:00",
                Role = new RoleRef { Id = 11, Name = "reception",
                                     Label = LocalText.Of("موظفة استقبال", "Reception"), Color = "#12B886" } },
    };

    /// <summary>
    /// Role ids 2, 3 and 11 match the RoleRef entries on Staff; only reception lists Permissions,
    /// and its strings follow the naming PermissionsCatalogAsync builds, such as "players list" and
    /// "view players".
    /// </summary>
    private static readonly List<GymRole> Roles = new()
    {
        new() { Id = 2, Name = "admin", Label = LocalText.Of("مدير النادي", "Gym admin"),
                IsSystem = true, Scope = "gym", LegacyRuleId = 2, UsersCount = 1, PermissionsCount = 64 },
        new() { Id = 3, Name = "captain", Label = LocalText.Of("كابتن", "Captain"),
                IsSystem = true, Scope = "gym", LegacyRuleId = 3, UsersCount = 1, PermissionsCount = 21 },
        new() { Id = 11, Name = "reception", Label = LocalText.Of("موظفة استقبال", "Reception"),
                Description = LocalText.Of("تسجيل اللاعبين والاشتراكات", "Registers players and subscriptions"),
                Color = "#12B886", Scope = "gym", LegacyRuleId = 3, UsersCount = 1, PermissionsCount = 4,
                Permissions = new List<string> { "players list", "view players", "create players", "subscriptions list" } },
    };

    /// <summary>
    /// Returns every row as a single page, passing 1 twice, the query's PerPage and rows.Count; no
    /// other ListQuery field is read, so the demo never slices rows.
    /// </summary>
    private static PageResult<Member> Page(IReadOnlyList<Member> rows, ListQuery q) => new(rows, 1, q.PerPage, rows.Count, 1);

    public Task<PageResult<Member>> PlayersAsync(PlayerView view, ListQuery query, CancellationToken ct = default)
    {
        // Expiry strings are zero-padded, so an ordinal comparison follows calendar order and a
        // player counts as expired when the expiry sorts before the fixed day string. An expiry on
        // that day itself is not expired, because the longer string with the same prefix sorts
        // after it. With the sample data, ids 3 and 6 are returned. Any other view returns the
        // full player list.
        IReadOnlyList<Member> rows = view switch
        {
            PlayerView.Expired => Players.Where(p => string.CompareOrdinal(p.Subscriptions[0].ExpairDate, "2026-11-15") < 0).ToList(),
            PlayerView.Debt => Players.Where(p => p.Debts.Count > 0).ToList(),
            _ => Players,
        };
        return Task.FromResult(Page(rows, query));
    }
    /// <summary>
    /// An unknown id falls back to the first player rather than null, so callers always get a
    /// Member.
    /// </summary>
    public Task<Member> PlayerAsync(int id, CancellationToken ct = default)
        => Task.FromResult(Players.FirstOrDefault(p => p.Id == id) ?? Players[0]);
    public Task CreatePlayerAsync(IReadOnlyDictionary<string, object> body, CancellationToken ct = default) => Task.CompletedTask;
    public Task CreatePlayerWithSubscriptionAsync(IReadOnlyDictionary<string, object> body, int cardId, string startDate, CancellationToken ct = default) => Task.CompletedTask;
    public Task UpdatePlayerAsync(int id, IReadOnlyDictionary<string, object> body, CancellationToken ct = default) => Task.CompletedTask;
    public Task DeletePlayerAsync(int id, CancellationToken ct = default) => Task.CompletedTask;
    public Task RemovePlayerFromGymAsync(int id, CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// Builds two fresh players through P on each call; ids 20 and 21 are not in Players, so
    /// PlayerAsync would map them to the first player.
    /// </summary>
    public Task<PageResult<Member>> DeletedPlayersAsync(ListQuery query, CancellationToken ct = default)
        => Task.FromResult(Page(new[]
        {
            P(20, "أحمد جاسم", "07711110000", "2026-05-01 11:59:59", 0, "1020"),
            P(21, "فاطمة كريم", "07822220000", "2026-04-01 11:59:59", 0),
        }, query));
    public Task RestorePlayerAsync(int id, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// The same two subscriptions come back for any id; id is not read.
    /// </summary>
    public Task<IReadOnlyList<Subscription>> PlayerSubscriptionsAsync(int id, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<Subscription>>(new[]
        {
            new Subscription { Id = 1, CardId = 1, StartDate = "2026-11-15 08:00:00", ExpairDate = "2026-12-15 11:59:59", Card = Cards[0] },
            new Subscription { Id = 2, CardId = 2, StartDate = "2026-08-15 08:00:00", ExpairDate = "2026-11-14 11:59:59", Card = Cards[1] },
        });
    public Task<IReadOnlyList<Debt>> PlayerDebtsAsync(int id, CancellationToken ct = default)
    {
        // Price holds what is still owed: 15000 of the 35000 is paid, so 20000 is still owed.
        int paid = 15000, total = 35000;
        return Task.FromResult<IReadOnlyList<Debt>>(new[]
        {
            new Debt { Id = 1, Price = total - paid, TotalPrice = total, Details = "اشتراك شهري", CreatedAt = "2026-11-01 10:00:00" },
        });
    }
    /// <summary>
    /// Five entries falling from 92 to 84; id only fills UserId.
    /// </summary>
    public Task<IReadOnlyList<WeightEntry>> PlayerWeightsAsync(int id, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<WeightEntry>>(new[]
        {
            new WeightEntry { Id = 1, Weight = 92, Date = "2026-07-01", UserId = id },
            new WeightEntry { Id = 2, Weight = 89.5m, Date = "2026-08-01", UserId = id },
            new WeightEntry { Id = 3, Weight = 87, Date = "2026-09-01", UserId = id },
            new WeightEntry { Id = 4, Weight = 85.5m, Date = "2026-10-01", UserId = id },
            new WeightEntry { Id = 5, Weight = 84, Date = "2026-11-01", UserId = id },
        });
    public Task<IReadOnlyList<Invoice>> PlayerInvoicesAsync(int id, CancellationToken ct = default)
    {
        // Each invoice keeps PaidAmount + Balance = Total: 20000 + 15000 = 35000 for the partial
        // one, and 90000 + 0 = 90000 for the paid one.
        int total = 35000, paid = 20000, rest = 15000, total2 = 90000;
        return Task.FromResult<IReadOnlyList<Invoice>>(new[]
        {
            new Invoice { Id = 1, Number = "INV-2026-0012", Status = "partial", Total = total,
                          PaidAmount = paid, Balance = rest, IssuedAt = "2026-11-01" },
            new Invoice { Id = 2, Number = "INV-2026-0007", Status = "paid", Total = total2,
                          PaidAmount = total2, Balance = 0, IssuedAt = "2026-08-15" },
        });
    }

    public Task<IReadOnlyList<City>> CitiesAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<City>>(new[] { Baghdad, Basra });
    public Task<IReadOnlyList<Card>> CardsAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<Card>>(Cards);
    /// <summary>
    /// Staff are paged like players: all three rows in one page.
    /// </summary>
    public Task<PageResult<Member>> StaffAsync(ListQuery query, CancellationToken ct = default) => Task.FromResult(Page(Staff, query));
    public Task CreateStaffAsync(StaffKind kind, int? roleId, IReadOnlyDictionary<string, string> fields, ImageFile? image, CancellationToken ct = default) => Task.CompletedTask;
    public Task UpdateStaffAsync(int id, IReadOnlyDictionary<string, string> fields, ImageFile? image, CancellationToken ct = default) => Task.CompletedTask;
    public Task AssignStaffRoleAsync(int id, int roleId, CancellationToken ct = default) => Task.CompletedTask;
    public Task DeleteStaffAsync(int id, CancellationToken ct = default) => Task.CompletedTask;
    public Task<PageResult<Member>> DeletedStaffAsync(ListQuery query, CancellationToken ct = default)
        => Task.FromResult(Page(new[] { new Member { Id = 30, Name = "عمار فاضل", Phone = "07700001111", RuleId = 3,
            Rule = new Rule { Id = 3, Name = "captain" }, UpdatedAt = "2026-10-02 10:00:00" } }, query));
    public Task RestoreStaffAsync(int id, CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// Combines the deleted player with id 20 and the deleted staff member with id 30, told apart
    /// by Rule: 5 (player) or 3 (captain).
    /// </summary>
    public Task<PageResult<Member>> TrashedUsersAsync(ListQuery query, CancellationToken ct = default)
        => Task.FromResult(Page(new[]
        {
            new Member { Id = 20, Name = "أحمد جاسم", Phone = "07711110000", RuleId = 5,
                         Rule = new Rule { Id = 5, Name = "player" }, UpdatedAt = "2026-11-02 10:00:00" },
            new Member { Id = 30, Name = "عمار فاضل", Phone = "07700001111", RuleId = 3,
                         Rule = new Rule { Id = 3, Name = "captain" }, UpdatedAt = "2026-10-02 10:00:00" },
        }, query));
    public Task RestoreUserAsync(int id, CancellationToken ct = default) => Task.CompletedTask;

    public Task<IReadOnlyList<GymRole>> RolesAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<GymRole>>(Roles);
    /// <summary>
    /// An unknown id falls back to Roles[2], the reception role, so the result is never null.
    /// </summary>
    public Task<GymRole> RoleAsync(int id, CancellationToken ct = default)
        => Task.FromResult(Roles.FirstOrDefault(r => r.Id == id) ?? Roles[2]);
    /// <summary>
    /// Each entry comes from the private catalog Page overload below; the four pages list 7, 4, 3
    /// and 6 actions.
    /// </summary>
    public Task<IReadOnlyList<CatalogPage>> PermissionsCatalogAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<CatalogPage>>(new[]
        {
            Page("players", "list", "view", "create", "update", "delete", "restore", "remove"),
            Page("subscriptions", "list", "view", "create", "renew"),
            Page("debts", "list", "create", "pay"),
            Page("staff", "list", "view", "create", "update", "delete", "admins"),
        });

    /// <summary>
    /// An overload of the member Page helper, chosen by argument types. "list" becomes
    /// "&lt;page&gt; list", "admins" and "remove" get fixed names, and any other action becomes
    /// "&lt;action&gt; &lt;page&gt;". Example: ("players", "view") gives "view players", and
    /// ("subscriptions", "list") gives "subscriptions list", matching the reception role's strings.
    /// </summary>
    private static CatalogPage Page(string page, params string[] actions)
        => new()
        {
            Page = page, Scope = "gym",
            Permissions = actions.Select(a => new CatalogPermission
            {
                Action = a,
                Name = a switch { "list" => $"{page} list", "admins" => "create gym admins",
                                  "remove" => "remove players from gym", _ => $"{a} {page}" },
            }).ToList(),
        };
    public Task CreateRoleAsync(IReadOnlyDictionary<string, object> body, CancellationToken ct = default) => Task.CompletedTask;
    public Task UpdateRoleAsync(int id, IReadOnlyDictionary<string, object> body, CancellationToken ct = default) => Task.CompletedTask;
    public Task DeleteRoleAsync(int id, int? reassignTo, CancellationToken ct = default) => Task.CompletedTask;
}
