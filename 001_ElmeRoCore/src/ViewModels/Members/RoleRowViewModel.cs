using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Members;

/// <summary>A role in the list, label already resolved.</summary>
public sealed record RoleRowViewModel(
    GymRole Role,
    string Label,
    string Color,
    string Description,
    bool IsSystem,
    string? ActsAs,
    int UsersCount,
    int PermissionsCount,
    bool CanEdit,
    bool CanDelete)
{
    /// <summary>
    /// An empty description counts as none, so it is not shown.
    /// </summary>
    public bool HasDescription => Description.Length > 0;
}
