/*
 * Tests the member rules that run without a server: subscription and debt math, weights, invoice
 * totals and gender mapping, player and staff form validation and request bodies, and role rules.
 * These cover which roles an actor may grant, the gym permission catalog and the role body. Every
 * date is fixed, so no result depends on the real clock.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Members;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Tests.Members;

public class MemberRulesTests
{
    /// <summary>
    /// Passed to form validation so the birthday checks compare against a fixed day.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 11, 15);

    // ---- PlayerMath ----

    [Theory]
    [InlineData("2026-11-20 10:00:00", SubscriptionStatus.Active, 5)]
    [InlineData(" 2026-11-15T23:59:00", SubscriptionStatus.EndsToday, 0)]
    [InlineData("2026-11-10", SubscriptionStatus.Expired, -5)]
    [InlineData("15/11/2026", SubscriptionStatus.None, null)]
    [InlineData(null, SubscriptionStatus.None, null)]
    public void Expiry_status_and_days_left_are_counted_by_day(string? expiry, SubscriptionStatus status, int? days)
    {
        var sub = new Subscription { ExpairDate = expiry };

        // Only the day part of the expiry counts: an expiry later on the same day gives EndsToday
        // and 0, and five days ahead gives 5. The leading space is trimmed. A day-first text date
        // is not parsed, so it gives None with null days.
        Assert.Equal(status, PlayerMath.Status(sub, "2026-11-15"));
        Assert.Equal(days, PlayerMath.DaysLeft(sub, "2026-11-15"));
    }

    [Fact]
    public void The_latest_subscription_has_the_greatest_expiry_and_the_first_of_a_tie_wins()
    {
        // a and b expire on the same day, and b is later in the day; a still wins, so the day
        // decides and the earlier one in the list wins a tie.
        Subscription a = new() { Id = 1, ExpairDate = "2026-12-01" }, b = new() { Id = 2, ExpairDate = "2026-12-01 10:00" };
        Subscription undated = new() { Id = 3 }, older = new() { Id = 4, ExpairDate = "2026-01-01" };

        Assert.Same(a, PlayerMath.Latest([older, undated, a, b]));
        // A list whose only subscription is undated has no latest.
        Assert.Null(PlayerMath.Latest([undated]));
    }

    [Fact]
    public void A_members_debt_is_the_recorded_balance_else_the_own_gyms_debts()
    {
        // Debts for gym "g" worth 10, for gym "G" worth 5, and one for "g" with no price.
        List<Debt> debts = [new() { GymId = "g", Price = 10 }, new() { GymId = "G", Price = 5 }, new() { GymId = "g" }];

        // A recorded balance is used as it stands, even 0 while debts exist.
        Assert.Equal(0, PlayerMath.DebtOf(new Member { Balance = 0, GymId = "g", Debts = debts }));
        // With no balance, only debts whose GymId equals "g" exactly are summed, giving 10. The
        // "G" debt is left out, and the unpriced one adds nothing.
        Assert.Equal(10, PlayerMath.DebtOf(new Member { GymId = "g", Debts = debts }));
        // A member with no gym has no debt counted.
        Assert.Equal(0, PlayerMath.DebtOf(new Member { Debts = debts }));
    }

    [Fact]
    public void Weights_are_charted_by_day_without_undated_or_non_positive_entries()
    {
        List<WeightEntry> entries =
        [
            new() { Date = "2026-10-01T08:00:00", Weight = 85 }, new() { Date = "2026-09-01", Weight = 0 },
            new() { Date = null, Weight = 80 }, new() { Date = "2026-08-01", Weight = 90.5m },
        ];

        // Entries are sorted by date, with the time cut from the date text. The undated entry and
        // the zero weight are dropped, and the weights come out as doubles.
        Assert.Equal([("2026-08-01", 90.5), ("2026-10-01", 85d)], PlayerMath.WeightSeries(entries));
    }

    [Fact]
    public void Invoice_totals_leave_out_void_invoices()
    {
        List<Invoice> invoices =
        [
            new() { Status = "paid", Total = 100, PaidAmount = 100, Balance = 0 },
            new() { Status = "VOID", Total = 50, PaidAmount = 0, Balance = 50 },
            new() { Total = 30, PaidAmount = 10, Balance = 20 },
        ];

        // Status is matched ignoring case, so VOID is left out while the unlabelled invoice
        // counts. That gives totals 100+30, paid 100+10 and balance 0+20.
        Assert.Equal((130m, 110m, 20m), PlayerMath.InvoiceTotals(invoices));
    }

    /// <summary>
    /// Trimmed, case-insensitive English and the Arabic entries shown map to the canonical value;
    /// any other text gives null.
    /// </summary>
    [Theory]
    [InlineData(" MALE ", "Male")]
    [InlineData("ذكر", "Male")]
    [InlineData("انثى", "Female")]
    [InlineData("other", null)]
    public void Recorded_genders_map_to_the_canonical_value(string value, string? expected) =>
        Assert.Equal(expected, PlayerMath.NormalizeGender(value));

    // ---- PlayerForm ----

    [Theory]
    [InlineData(false, "Ali", "07701234567", "secret", 1, 1, "")]
    [InlineData(false, " ", "", "12345", null, null, "name phone password city card")]
    [InlineData(false, "Ali", "12-34", "secret", 1, 1, "phone")]
    [InlineData(true, "Ali", "07701234567", "", null, null, "")]
    [InlineData(true, "Ali", "٠٧٧ 1", "", 1, null, "")]
    [InlineData(true, "Ali", "0772", "abc", 1, null, "phone password")]
    public void The_player_form_is_validated_per_mode(bool editing, string name, string phone, string password, int? city, int? card, string errors)
    {
        var values = new PlayerFormValues
        {
            Name = name, Phone = phone, Password = password, CityId = city, CardId = card,
            WithSubscription = !editing, StartDate = new DateTime(2026, 11, 15),
        };

        // Error keys come out in a fixed order. Creating needs a name, a valid phone, a password
        // that "12345" fails and "secret" passes, a city and a card. Editing needs no city, no
        // card and no password, but a given password ("abc") is still checked. In edit mode "٠٧٧
        // 1" is accepted next to the passed "0771" while "0772" is rejected.
        Assert.Equal(errors, string.Join(" ", PlayerForm.Validate(values, editing, "0771", Today).Keys));
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(1, true)]
    public void A_birthday_may_not_be_in_the_future(int daysFromToday, bool rejected)
    {
        // A birthday late today passes and one tomorrow fails, so the check compares days, not
        // times.
        var values = new PlayerFormValues { Name = "Ali", Phone = "07701234567", Birthday = new DateTime(2026, 11, 15, 23, 0, 0).AddDays(daysFromToday) };

        Assert.Equal(rejected, PlayerForm.Validate(values, true, null, Today).ContainsKey("birthday"));
    }

    [Fact]
    public void Player_writes_normalise_the_phone_and_send_a_password_or_gender_only_when_given()
    {
        // Padded text, Arabic-Indic digits with a space, an empty gender and a blank card number
        // test the cleanup each body applies.
        var values = new PlayerFormValues { Name = " Ali ", Phone = "٠٧٧ 01", Gender = "", CardNumber = " ", Notes = " hi ", Birthday = new DateTime(2000, 1, 2) };

        var create = PlayerForm.CreateBody(values with { Password = "secret" });
        var update = PlayerForm.UpdateBody(values);

        // Name and notes are trimmed, the phone becomes 07701, the birthday is sent as yyyy-MM-dd,
        // and a blank card number is sent as null.
        Assert.Equal(["Ali", "07701", "2000-01-02", null, "hi"], new[] { create["name"], create["phone"], create["birthday"], create["card_number"], create["notes"] });
        Assert.Equal("secret", create["password"]);
        // The update leaves out password, gender and city_id, because the values carry no
        // password, an empty gender and no city.
        Assert.False(update.ContainsKey("password") || update.ContainsKey("gender") || update.ContainsKey("city_id"));
        // With null as the first argument, the given moment is written as yyyy-MM-dd HH:mm:ss.
        Assert.Equal("2026-11-15 07:05:00", PlayerForm.StartDateText(null, new DateTime(2026, 11, 15, 7, 5, 0)));
    }

    // ---- StaffForm ----

    [Theory]
    [InlineData(false, false, "", "name phone password city gender")]
    [InlineData(true, false, "", "name phone city gender")]
    [InlineData(true, true, "", "name phone city gender role")]
    [InlineData(true, false, "12345", "name phone password city gender")]
    public void The_staff_form_is_validated_per_mode_and_flavor(bool editing, bool isV2, string password, string errors) =>
        Assert.Equal(errors, string.Join(" ", StaffForm.Validate(new StaffFormValues { Password = password }, editing, isV2).Keys));

    /// <summary>
    /// The rule name, trimmed and ignoring case, wins over the id, as "captain" with id 2 shows.
    /// With no name, RuleId 2 means Admin, and with neither the kind is Captain.
    /// </summary>
    [Theory]
    [InlineData(" Admin ", 3, StaffKind.Admin)]
    [InlineData("captain", 2, StaffKind.Captain)]
    [InlineData(null, 2, StaffKind.Admin)]
    [InlineData(null, null, StaffKind.Captain)]
    public void A_staff_members_kind_comes_from_the_rule_name_then_its_id(string? rule, int? ruleId, StaffKind kind) =>
        Assert.Equal(kind, StaffForm.KindOf(new Member { Rule = rule is null ? null : new Rule { Name = rule }, RuleId = ruleId }));

    [Theory]
    [InlineData(false, "name birthday notes rule_id")]
    [InlineData(true, "name birthday notes")]
    public void A_staff_update_sends_only_what_changed(bool isV2, string fields)
    {
        var initial = new StaffFormValues { Name = "Ali", Phone = "0770", CityId = 1, Birthday = new DateTime(2000, 1, 1), Notes = "x" };
        var edited = initial with { Name = " Ali B ", Phone = "٠٧٧٠", CityId = null, Birthday = null, Notes = " ", Kind = StaffKind.Admin };

        // Only changed fields are sent. The phone normalises to the same "0770", and the cleared
        // city is not sent. The cleared birthday and the blank notes go out as empty strings.
        var sent = StaffForm.UpdateFields(edited, initial, isV2);

        Assert.Equal(fields, string.Join(" ", sent.Keys));
        Assert.Equal(("Ali B", "", ""), (sent["name"], sent["birthday"], sent["notes"]));
        // The legacy flavor adds rule_id "2" for the Admin kind; V2 leaves it out.
        Assert.Equal(isV2 ? null : "2", sent.GetValueOrDefault("rule_id"));
    }

    // ---- RoleRules ----

    private static readonly GymRole Admin = new() { Id = 2, Name = "admin", IsSystem = true, LegacyRuleId = 2 };
    /// <summary>
    /// Shares Admin's legacy rule id without being a system role, and is offered with Admin when
    /// staff-admin rights are held.
    /// </summary>
    private static readonly GymRole AdminLike = new() { Id = 5, Name = "manager", LegacyRuleId = 2 };
    private static readonly GymRole Desk = new() { Id = 6, Name = "desk", LegacyRuleId = 3, Permissions = [PermissionKeys.PlayersList, PermissionKeys.PlayersCreate] };
    /// <summary>
    /// Platform-scoped; it is grantable in none of the three cases.
    /// </summary>
    private static readonly GymRole Platform = new() { Id = 7, Name = "support", Scope = "platform", LegacyRuleId = 3 };
    private static readonly GymRole Owner = new() { Id = 1, Name = "owner", IsSystem = true };

    [Theory]
    [InlineData(new[] { PermissionKeys.PlayersList, PermissionKeys.PlayersCreate, PermissionKeys.StaffAdmins }, new[] { 2, 5, 6 })]
    [InlineData(new[] { PermissionKeys.PlayersList, PermissionKeys.PlayersCreate }, new[] { 6 })]
    [InlineData(new[] { PermissionKeys.PlayersList }, new int[0])]
    public void Grantable_roles_are_gym_roles_the_actor_holds_every_permission_of(string[] held, int[] ids)
    {
        // With all three keys, the two roles with legacy id 2 and Desk are grantable. Without
        // StaffAdmins only Desk remains, and without PlayersCreate none does; Owner never appears
        // in these cases.
        var access = new Access(false, held, fromServer: true);

        Assert.Equal(ids, RoleRules.Grantable([Admin, AdminLike, Desk, Platform, Owner], access).Select(r => r.Id));
    }

    [Fact]
    public void The_gym_catalog_drops_platform_entries_and_orders_actions_for_reading()
    {
        CatalogPage Page(string page, string? scope, params (string Action, string? Scope)[] actions) => new()
        {
            Page = page, Scope = scope,
            Permissions = actions.Select(a => new CatalogPermission { Action = a.Action, Name = a.Action + " " + page, Scope = a.Scope }).ToList(),
        };

        // Platform pages and platform actions are dropped, and a page left with no actions
        // ("tools") disappears. The remaining actions come out as list, delete, zap rather than in
        // input order.
        var catalog = RoleRules.GymCatalog(
        [
            Page("players", "gym", ("zap", null), ("delete", null), ("all_gyms", "platform"), ("list", null)),
            Page("gyms", "platform", ("list", null)),
            Page("tools", "gym", ("all_gyms", "platform")),
        ]);

        var players = Assert.Single(catalog);
        Assert.Equal(["list", "delete", "zap"], players.Permissions.Select(p => p.Action));
    }

    [Fact]
    public void The_role_body_trims_labels_and_sends_sorted_distinct_permissions()
    {
        // The labels are trimmed into an ar/en map. A blank colour is sent as null while a blank
        // description is left out, and the permissions are deduplicated and sorted.
        var body = RoleRules.Body(" مكتب ", "Desk ", " ", "", " ", 3, ["b", "a", "b"]);

        Assert.Equal(new Dictionary<string, string> { ["ar"] = "مكتب", ["en"] = "Desk" }, body["label"]);
        Assert.Null(body["color"]);
        Assert.Equal(["a", "b"], (List<string>)body["permissions"]!);
        Assert.False(body.ContainsKey("description"));
    }
}
