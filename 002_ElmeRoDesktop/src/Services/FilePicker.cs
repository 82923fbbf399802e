/*
 * Lets the user choose one image file, rejects it when missing or too large, and returns its name,
 * bytes and a MIME type chosen from the extension.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using ElmeRo.Core.Models;
using ElmeRo.Core.Platform;

namespace ElmeRo.Desktop.Services;

public sealed class FilePicker : IFilePicker
{
    /// <summary>
    /// Upper size limit: 5 × 1024 × 1024 = 5,242,880 bytes; a larger file yields null without any
    /// message.
    /// </summary>
    private const long MaxBytes = 5L * 1024 * 1024;

    public ImageFile? PickImage(string title)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.svg",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(Application.Current?.MainWindow) != true)
        {
            return null;
        }

        var info = new FileInfo(dialog.FileName);
        if (!info.Exists || info.Length > MaxBytes)
        {
            return null;
        }

        // Maps the extension to a MIME type; .jpg, .jpeg and any other extension fall through to
        // image/jpeg.
        string type = info.Extension.ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".svg" => "image/svg+xml",
            _ => "image/jpeg"
        };

        return new ImageFile(info.Name, File.ReadAllBytes(info.FullName), type);
    }
}
