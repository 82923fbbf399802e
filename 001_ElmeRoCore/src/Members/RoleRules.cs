using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Members;

/// <summary>
/// The roles v2 moves to, and what may be assigned.
/// </summary>
public static class RoleRules
{
    /// <summary>The three that serve the platform, not a gym — never assignable to staff in a gym.</summary>
    private static readonly HashSet<string> NotGymStaff = new(StringComparer.Ordinal) { "dev", "owner", "player" };

    /// <summary>
    /// Whether a role is for staff in a gym — not one of the platform's own names, and not
    /// platform-scoped.
    /// </summary>
    public static bool IsGymRole(GymRole r) => !NotGymStaff.Contains(r.Name) && r.Scope != "platform";

    /// <summary>Whether the actor may manage this member — an admin only with <c>create gym admins</c>.</summary>
    public static bool MayManage(Member m, Access access) => StaffForm.KindOf(m) is not StaffKind.Admin || access.Can("create gym admins");

    /// <summary>Whether a role stands for admin — by its name or by its v1 rating.</summary>
    public static bool ActsAsAdmin(GymRole r) => r.Name == "admin" || r.LegacyRuleId == StaffForm.AdminRuleId;

    /// <summary>The gym roles the actor may hand out.</summary>
    public static IReadOnlyList<GymRole> Grantable(IEnumerable<GymRole> roles, Access access) => roles
        .Where(r =>
        {
            if (!IsGymRole(r)) return false;
            if (ActsAsAdmin(r) && !access.Can("create gym admins")) return false;
            // The gym and admin checks above apply to built-ins too. Only the permission check is
            // skipped for them.
            return r.IsSystem switch
            {
                // A built-in is shown regardless.
                true => true,
                // A custom role needs every permission it names; one that names none is not refused.
                _ => r.Permissions is not { Count: > 0 } names || names.All(access.Can),
            };
        })
        .ToList();

    /// <summary>The chip under a staff row's name, and its color — from the role, else the built-ins.</summary>
    public static (string Label, string Color) Chip(Member m, string language, Func<string, string> t)
    {
        if (m.Role is { } r)
        {
            // Only these two names get the built-in translations and colors. Any other role name
            // uses its own label, or purple.
            var builtin = r.Name is "admin" or "captain" ? r.Name : null;
            // The label comes from the role's label in the current language if that is non-empty.
            // Otherwise a built-in uses its translated name and any other role uses its raw name.
            var label = r.Label?.Pick(language) is { Length: > 0 } l ? l : (builtin is null ? r.Name ?? "" : t("Role_" + builtin));
            var color = !string.IsNullOrWhiteSpace(r.Color)
                ? r.Color!
                : builtin == "admin" ? "#FF7500" : builtin == "captain" ? "#228BE6" : "#BE4BDB";
            return (label, color);
        }
        // With no role on the row, the v1 rating decides, using the same colors the built-ins get
        // above.
        return StaffForm.KindOf(m) == StaffKind.Captain
            ? (t("Role_captain"), "#228BE6")
            : (t("Role_admin"), "#FF7500");
    }

    /// <summary>
    /// The catalog a gym's staff are checked against — platform pages and permissions dropped,
    /// actions in reading order, and pages left empty hidden.
    /// </summary>
    public static IReadOnlyList<CatalogPage> GymCatalog(IEnumerable<CatalogPage> pages) => pages
        .Where(p => p.Scope != "platform")
        .Select(p => new CatalogPage
        {
            Page = p.Page,
            Label = p.Label,
            Scope = p.Scope,
            Permissions = p.Permissions.Where(x => x.Scope != "platform").OrderBy(x => Rank(x.Action)).ThenBy(x => x.Name, StringComparer.Ordinal).ToList(),
        })
        .Where(p => p.Permissions.Count > 0)
        .ToList();

    /// <summary>Actions in the order an operator reads a row of them.</summary>
    public static readonly IReadOnlyList<string> ActionOrder = new[]
    {
        "list", "view", "create", "update", "delete", "restore", "export",
        "renew", "assign", "copy", "pay", "void", "void_payment", "freeze",
        "remove", "password", "revoke_sessions", "suspend", "cancel", "import",
        "revenue", "all_gyms", "admins", "platform", "other",
    };

    /// <summary>
    /// An action missing from ActionOrder ranks at Count, which is 25, after "other". Ties are then
    /// broken by ordinal name.
    /// </summary>
    private static int Rank(string action)
    {
        // This is a linear scan over a 25-entry list, once per permission compared during sorting.
        for (var i = 0; i < ActionOrder.Count; i++) if (ActionOrder[i] == action) return i;
        return ActionOrder.Count;
    }

    /// <summary>
    /// The body the dialog sends for create and for edit both. Labels are trimmed and written in
    /// both languages, an empty color is sent as null, <c>legacy_rule_id</c> is always a
    /// number, and permissions are distinct and ordinally sorted.
    /// </summary>
    public static Dictionary<string, object?> Body(string labelAr, string labelEn, string descAr, string descEn, string color, int legacyRuleId, IEnumerable<string> permissions)
    {
        var body = new Dictionary<string, object?>
        {
            ["label"] = new Dictionary<string, string> { ["ar"] = labelAr.Trim(), ["en"] = labelEn.Trim() },
            ["color"] = string.IsNullOrWhiteSpace(color) ? null : color.Trim(),
            ["legacy_rule_id"] = legacyRuleId,
            ["permissions"] = permissions.Distinct().OrderBy(p => p, StringComparer.Ordinal).ToList(),
        };
        // Description is left out only when both sides are blank. If one side is filled, the blank
        // side is sent as an empty string.
        if (!string.IsNullOrWhiteSpace(descAr) || !string.IsNullOrWhiteSpace(descEn))
            body["description"] = new Dictionary<string, string> { ["ar"] = descAr.Trim(), ["en"] = descEn.Trim() };
        return body;
    }
}
