using ElmeRo.Core.Auth;

namespace ElmeRo.Core.Navigation;

/// <summary>
/// One navigation entry: its key, icon and web path, the roles that may see it, whether it
/// needs a v2 session, whether the app has implemented it, and an optional role list for v2
/// sessions. It is data only.
/// </summary>
public sealed record NavItem(
    string Key,
    string Icon,
    string WebPath,
    IReadOnlyList<Role> Roles,
    bool RequiresV2 = false,
    bool Implemented = false,
    IReadOnlyList<Role>? V2Roles = null)
{
    /// <summary>
    /// The role list this entry uses for a v1 or v2 session: a v2 session uses
    /// <see cref="V2Roles"/> when it is set, otherwise <see cref="Roles"/>.
    /// </summary>
    public IReadOnlyList<Role> RolesFor(bool isV2) =>
        isV2 && V2Roles is not null ? V2Roles : Roles;
}

/// <summary>A titled group of navigation entries.</summary>
public sealed record NavSection(string Key, IReadOnlyList<NavItem> Items);
