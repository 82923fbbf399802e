/*
 * Interactive content prompts: a WPF-UI confirmation box centred on the main window and a
 * single-file open dialog limited to given extensions. The confirmation follows the localizer's
 * text direction and uses the AppFont resource when found, otherwise keeping the message box's
 * default font.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;
using Serilog;
using Wpf.Ui.Controls;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;
using TextBlock = System.Windows.Controls.TextBlock;

namespace ElmeRo.Desktop.Services;

public sealed class WpfContentPrompts : IContentPrompts
{
    private readonly ILocalizer _localizer;

    public WpfContentPrompts(ILocalizer loc)
    {
        _localizer = loc;
    }

    public async Task<bool> ConfirmAsync(string title, string message, string confirmText, string cancelText, bool danger)
    {
        var box = new MessageBox
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 },
            PrimaryButtonText = confirmText,
            CloseButtonText = cancelText,
            PrimaryButtonAppearance = danger ? ControlAppearance.Danger : ControlAppearance.Primary,
            FlowDirection = _localizer.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            Owner = Application.Current?.MainWindow,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        if (Application.Current?.TryFindResource("AppFont") is System.Windows.Media.FontFamily font)
        {
            box.FontFamily = font;
        }

        // True only when the confirm button closed the dialog.
        return await box.ShowDialogAsync() == MessageBoxResult.Primary;
    }

    public UploadFile? PickFile(string title, IReadOnlyList<string> extensions)
    {
        // Extensions come without dots; for ["png", "jpg"] the filter becomes "png,
        // jpg|*.png;*.jpg", the part before the bar being the description shown to the user.
        var filter = string.Join(";", extensions.Select(e => "*." + e));

        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = string.Join(", ", extensions) + "|" + filter,
            CheckFileExists = true,
            Multiselect = false
        };

        // Cancelling or closing the dialog returns null.
        if (dialog.ShowDialog(Application.Current?.MainWindow) != true)
        {
            return null;
        }

        try
        {
            // Only an IOException while reading the picked file is caught, logged and turned into
            // null; other exceptions reach the caller.
            return UploadFile.FromPath(dialog.FileName);
        }
        catch (IOException e)
        {
            Log.Warning(e, "Could not read the picked file");
            return null;
        }
    }
}
