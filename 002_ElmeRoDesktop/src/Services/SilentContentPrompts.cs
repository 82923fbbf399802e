/*
 * Non-interactive implementations of the content prompt and audio player interfaces: confirmations
 * resolve false, file picks return null, playback is refused and Stop does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;
using Serilog;
using Wpf.Ui.Controls;

namespace ElmeRo.Desktop.Services;

public sealed class SilentContentPrompts : IContentPrompts
{
    public Task<bool> ConfirmAsync(string title, string message, string confirmText, string cancelText, bool danger) =>
        Task.FromResult(false);

    public UploadFile? PickFile(string title, IReadOnlyList<string> extensions) => null;
}

public sealed class SilentAudioPlayer : IAudioPlayer
{
    /// <summary>
    /// Empty accessors drop every subscription, so Stopped never fires.
    /// </summary>
    public event EventHandler? Stopped { add { } remove { } }

    public bool Play(string url) => false;

    public void Stop()
    {
    }
}
