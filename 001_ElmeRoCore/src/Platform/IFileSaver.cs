namespace ElmeRo.Core.Platform;

using System.Threading.Tasks;

/// <summary>
/// Byte-to-disk export, where the OS offers a save dialog.
/// </summary>
public interface IFileSaver
{
    /// <summary>Shows the save dialog, writes the file, and returns the path. Null if cancelled.</summary>
    Task<string?> SaveAsync(byte[] content, string suggestedName, string filterLabel, string extension);

    /// <summary>Opens an already-saved file with the OS default application.</summary>
    void Open(string path);
}
