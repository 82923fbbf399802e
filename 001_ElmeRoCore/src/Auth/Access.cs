using ElmeRo.Core.Models;

namespace ElmeRo.Core.Auth;

/// <summary>What the screen is actually allowed to do.</summary>
/// <remarks>
/// One instance answers both questions a screen has: does this control matter, and does this
/// route work. There is no third answer behind it — the backend enforces the same keys and
/// hands back 403, which routes through <c>RequestGate</c>.
/// </remarks>
public sealed class Access
{
    /// <summary>
    /// Ordinal comparison, so a key that differs only by case does not grant anything.
    /// </summary>
    private readonly HashSet<string> _set;

    public Access(bool isDev, IEnumerable<string> permissions, bool fromServer)
    {
        IsDev = isDev;
        _set = new HashSet<string>(permissions, StringComparer.Ordinal);
        FromServer = fromServer;
    }

    public bool IsDev { get; }

    /// <summary>
    /// True once permissions have been fetched from <c>admin/v1/me</c>. False on v1, where
    /// they are derived from the role — so a future field the server adds to <c>/me</c>
    /// never silently grants something on a v1 gym.
    /// </summary>
    public bool FromServer { get; }

    public IReadOnlyCollection<string> Permissions => _set;

    /// <summary>
    /// Dev passes every check, whatever keys are in the set.
    /// </summary>
    public bool Can(string permission) => IsDev || _set.Contains(permission);

    public bool CanAny(params string[] permissions) => permissions.Any(Can);

    /// <summary>
    /// Neither legacy list contains role keys, so on v1 those pass only for dev; the invoices-list
    /// key is in the admin list alone.
    /// </summary>
    public static Access ForRole(Role? role) => new(role == Role.Dev, PermissionKeys.Legacy(role), fromServer: false);

    /// <summary>
    /// Dev is told by role name only, case-insensitively; the permission list is taken exactly as
    /// sent.
    /// </summary>
    public static Access FromMe(MeV2 me) => new(
        isDev:      string.Equals(me.Role?.Name, "dev", StringComparison.OrdinalIgnoreCase),
        permissions: me.Permissions ?? [],
        fromServer:  true);
}
