using System.IO;
using System.Windows;
using Microsoft.Win32;
using ElmeRo.Core.Models;
using ElmeRo.Core.Platform;

namespace ElmeRo.Desktop.Services;

/// <summary>Image picking and file saving through the standard Windows dialogs.</summary>
public sealed class FileService : IFileService
{
    /// <summary>Reads the chosen image; null when the dialog is dismissed.</summary>
    public async Task<FileUpload?> PickImageAsync()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.svg",
            CheckFileExists = true,
            Multiselect = false,
        };
        if (dialog.ShowDialog(Application.Current?.MainWindow) != true)
        {
            return null;
        }
        var bytes = await File.ReadAllBytesAsync(dialog.FileName);
        return new FileUpload(Path.GetFileName(dialog.FileName), bytes, FileUpload.MimeOf(dialog.FileName));
    }

    /// <summary>
    /// Offers the suggested name, filtered by its extension, and writes the bytes where the user
    /// chose; false when the dialog is dismissed.
    /// </summary>
    public async Task<bool> SaveAsync(string suggestedName, byte[] content)
    {
        var extension = Path.GetExtension(suggestedName).TrimStart('.');
        var dialog = new SaveFileDialog
        {
            FileName = suggestedName,
            DefaultExt = extension,
            AddExtension = extension.Length > 0,
            Filter = extension.Length > 0 ? $"{extension.ToUpperInvariant()} (*.{extension})|*.{extension}" : "",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(Application.Current?.MainWindow) != true)
        {
            return false;
        }
        await File.WriteAllBytesAsync(dialog.FileName, content);
        return true;
    }
}
