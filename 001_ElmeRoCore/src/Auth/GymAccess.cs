using ElmeRo.Core.Models;

namespace ElmeRo.Core.Auth;

/// <summary>
/// The two account kinds each front-end accepts. The legacy apps were built for one backend
/// deployment and keep the same two rules — dev is refused there, a platform account without
/// a gym is refused there. They are named constants rather than literals spread over the
/// services, so a third caller cannot quietly pick a different answer.
/// </summary>
public static class GymAccess
{
    /// <summary>An account that can use a gym app at all on this API generation.</summary>
    /// <remarks>
    /// Admin and captain are accepted on both generations. v2 also opens the gym app to owner
    /// and dev: the v2 picker is what fixes the tenant there.
    /// <para/>
    /// v1 releases stay pinned to the deployment their build was written against:
    /// owner is refused, and dev only gets in when the user carries a gym.
    /// </remarks>
    public static bool CanUse(Role? role, User? user) => CanUse(role, user, isV2: false);

    /// <inheritdoc cref="CanUse(ElmeRo.Core.Auth.Role?,ElmeRo.Core.Models.User?)"/>
    /// <param name="isV2">The v2 switch — passed in rather than read here so every call site can be pinned both ways.</param>
    public static bool CanUse(Role? role, User? user, bool isV2) => role switch
    {
        Role.Admin   => true,
        Role.Captain => true,
        Role.Dev     => isV2 || !string.IsNullOrEmpty(user?.GymId),
        Role.Owner   => isV2,
        _            => false,
    };

    /// <summary>
    /// True when the session is the MR workspace with no gym picked — the thin app must fix
    /// that with a picker before the shell renders. A v1 session is the gym itself.
    /// </summary>
    public static bool NeedsGym(Session? session, bool isV2) =>
        isV2 && session is { IsPlatform: true, PickedGym: null };

    /// <summary>A refused role that can legitimately log in on another endpoint of the same server.</summary>
    public static bool IsPlatformAccount(Role? role) => role is Role.Dev or Role.Owner;

    /// <summary>The roles the gym app shows money to. ?Dev? keeps v1 behaviour (its user always carries a gym).</summary>
    public static bool SeesFinance(Role? role) => role is Role.Dev or Role.Admin;
}
