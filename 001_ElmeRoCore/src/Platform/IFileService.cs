namespace ElmeRo.Core.Platform;

using System.Threading.Tasks;
using ElmeRo.Core.Models;

/// <summary>
/// File access through the system's pickers. Present only where the OS supports it.
/// </summary>
public interface IFileService
{
    /// <summary>Opens the system picker and reads the chosen image.</summary>
    Task<FileUpload?> PickImageAsync();

    /// <summary>Shows a save dialog and writes bytes. True when saved, false when cancelled.</summary>
    Task<bool> SaveAsync(string suggestedName, byte[] content);
}
