namespace ElmeRo.Core.Content;

/// <summary>
/// The confirmation and file-picking prompts a Content screen needs — implemented by the
/// host (dialogs and photo pickers), substitutable in tests.
/// </summary>
public interface IContentPrompts
{
    /// <summary>Ask for confirmation; resolves to true on the confirming button.</summary>
    Task<bool> ConfirmAsync(string title, string message, string confirmText, string cancelText, bool danger = false);

    /// <summary>
    /// Pick an image or promo-music file, or <c>null</c> when the operator cancels.
    /// <paramref name="extensions"/> restricts the picker (<c>jpg</c>/<c>jpeg</c>/<c>png</c> for
    /// ads, <c>mp3</c>/<c>mpeg</c> for music).
    /// </summary>
    UploadFile? PickFile(string title, IReadOnlyList<string> extensions);
}
