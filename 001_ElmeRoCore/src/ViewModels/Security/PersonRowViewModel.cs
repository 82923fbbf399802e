using CommunityToolkit.Mvvm.ComponentModel;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Security;

// ═══ Sessions ═══════════════════════════════════════════════════════════════

public sealed record PersonRowViewModel(
    SessionPerson Person,
    string Name,
    string RoleLabel,
    bool IsOnline,
    string PresenceLabel,
    string PresenceAccent,
    string SessionsText,
    string LastActive,
    string LastDevice);
