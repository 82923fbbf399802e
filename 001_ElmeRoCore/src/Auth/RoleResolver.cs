using ElmeRo.Core.Models;

namespace ElmeRo.Core.Auth;

/// <summary>
/// Reading the staff role out of a user on the gym API.
/// </summary>
/// <remarks>
/// The ids are grounded: the real prod gym database has <c>rules</c> = owner 1, admin 2,
/// captain 3, player 5 — an API has no <c>id=0</c>, which is dev, and the meal gym's own
/// migrations are dead code. Resolving the name first and this second covers a deployment
/// whose rules rows differ.
/// </remarks>
public static class RoleResolver
{
    /// <summary>Rule id → role, from the prod <c>rules</c> table.</summary>
    private static readonly IReadOnlyDictionary<int, Role> RuleIds = new Dictionary<int, Role>
    {
        [1] = Role.Owner,
        [2] = Role.Admin,
        [3] = Role.Captain,
        [5] = Role.Player,
    };

    /// <summary>Rule name → role, matched case-insensitively after trimming.</summary>
    public static Role? Resolve(User? user)
    {
        if (user is null) return null;

        switch (user.Rule?.Name?.Trim().ToLowerInvariant())
        {
            case "dev":     return Role.Dev;
            case "owner":   return Role.Owner;
            case "admin":   return Role.Admin;
            case "captain": return Role.Captain;
            case "player":  return Role.Player;
        }

        // The id is only a fallback when the name is missing or unknown, so a known name always
        // decides the role.
        return user.RuleId is { } id && RuleIds.TryGetValue(id, out var role) ? role : null;
    }
}
