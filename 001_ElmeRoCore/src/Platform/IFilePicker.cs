namespace ElmeRo.Core.Platform;

using ElmeRo.Core.Models;

/// <summary>Single-image picker. Present only where the OS offers a file dialog.</summary>
public interface IFilePicker
{
    /// <summary>Shows the picker. Null means the user cancelled.</summary>
    ImageFile? PickImage(string title);
}
