using ElmeRo.Core.Platform;

namespace ElmeRo.Desktop.Services;

/// <summary>Yes/No questions shown through the app's dialog service.</summary>
public sealed class WpfUserPrompts : IUserPrompts
{
    private readonly IDialogService _dialogs;

    public WpfUserPrompts(IDialogService dialogs)
    {
        _dialogs = dialogs;
    }

    public Task<bool> ConfirmAsync(string title, string message, string confirmText, string cancelText) =>
        _dialogs.ConfirmAsync(title, message, confirmText, cancelText);
}
