using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Security;

/// <summary>
/// One device sign-in, as the session-audit list draws it.
/// </summary>
public sealed record SessionRowViewModel(
    AuthSession Session,
    string PersonName,
    string RoleLabel,
    bool IsOnline,
    string Device,
    string SurfaceLabel,
    string Ip,
    string SignedIn,
    string LastActive,
    string StatusLabel,
    string StatusAccent,
    bool IsCurrent,
    bool CanEnd);
