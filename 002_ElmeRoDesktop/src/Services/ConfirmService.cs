using ElmeRo.Core.Localization;
using ElmeRo.Core.Platform;

namespace ElmeRo.Desktop.Services;

/// <summary>
/// The confirmation before a destructive action, shown through the app's dialog service; the
/// cancel button carries the localized "Cancel".
/// </summary>
public sealed class ConfirmService : IConfirmService
{
    private readonly IDialogService _dialogs;
    private readonly ILocalizer _loc;

    public ConfirmService(IDialogService dialogs, ILocalizer loc)
    {
        _dialogs = dialogs;
        _loc = loc;
    }

    public Task<bool> ConfirmAsync(string title, string message, string confirmText, bool destructive = true) =>
        _dialogs.ConfirmAsync(title, message, confirmText, _loc["Action_Cancel"], destructive);
}
