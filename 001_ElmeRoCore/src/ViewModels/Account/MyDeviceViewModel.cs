using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Account;

/// <summary>
/// Per-row projection for one of the caller's own device / active-session
/// cards on the Account hub.
/// </summary>
public sealed record MyDeviceViewModel(
    AuthSession Session,
    string Device,
    string StatusLabel,
    string StatusAccent,
    string SignedIn,
    string LastActive,
    string Ip,
    string SurfaceLabel,
    bool IsCurrent,
    bool CanEnd);
