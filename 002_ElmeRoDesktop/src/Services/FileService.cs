using System.IO;
using System.Windows;
using Microsoft.Win32;
using ElmeRo.Core.Models;
using ElmeRo.Core.Platform;

namespace ElmeRo.Desktop.Services;

/// <summary>Image picking through the standard Windows dialog; saving hands on to the file saver.</summary>
public sealed class FileService : IFileService
{
    private readonly IFileSaver _saver;

    public FileService(IFileSaver saver) => _saver = saver;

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
        return new FileUpload(Path.GetFileName(dialog.FileName), await File.ReadAllBytesAsync(dialog.FileName), FileUpload.MimeOf(dialog.FileName));
    }

    /// <summary>
    /// Offers the suggested name through the file saver, filtered by its extension; false when the
    /// dialog is dismissed.
    /// </summary>
    public async Task<bool> SaveAsync(string suggestedName, byte[] content)
    {
        var extension = Path.GetExtension(suggestedName).TrimStart('.');
        return await _saver.SaveAsync(content, suggestedName, extension.ToUpperInvariant(), extension) is not null;
    }
}
