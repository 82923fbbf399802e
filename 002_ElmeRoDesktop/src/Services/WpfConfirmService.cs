/*
 * Shows a modal yes/no confirmation built in code rather than XAML, and returns whether the
 * confirm button was pressed. The window takes its background, font and text colours from dynamic
 * resource references, and it follows the localizer's reading direction. It is centred on the main
 * window when that window is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Training;

namespace ElmeRo.Desktop.Services;

using Button = Wpf.Ui.Controls.Button;
using ControlAppearance = Wpf.Ui.Controls.ControlAppearance;

/// <summary>Small modal confirmation dialog (irreversible actions).</summary>
public sealed class WpfConfirmService : IConfirmService
{
    /// <summary>
    /// Used only to read the reading direction.
    /// </summary>
    private readonly ILocalizer loc;

    public WpfConfirmService(ILocalizer loc)
    {
        this.loc = loc;
    }

    /// <summary>
    /// The result is captured by the confirm button's click handler. Closing the window any other
    /// way (cancel, Escape through IsCancel, or the title bar) leaves it false. ShowDialog blocks
    /// until the window closes.
    /// </summary>
    public bool Confirm(string title, string message, string confirmText, string cancelText, bool danger = false)
    {
        // An owner that is not yet loaded cannot host the dialog, so in that case the window has
        // no owner and opens centred on the screen.
        var owner = Application.Current?.MainWindow;
        var result = false;
        var window = new Window
        {
            Title = title,
            Owner = owner is { IsLoaded: true } ? owner : null,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = owner is { IsLoaded: true } ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            FlowDirection = loc.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        };
        // Modal window with its own content: keep it on the canvas colour and on the
        // app font so the palette and typography stay consistent.
        window.SetResourceReference(Control.BackgroundProperty, "ApplicationBackgroundBrush");
        // Resource references rather than fixed values, so the brushes and font follow the current
        // theme and app resources.
        window.SetResourceReference(Control.FontFamilyProperty, "AppFont");
        var root = new Grid { Margin = new Thickness(24) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var titleText = new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        titleText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        var body = new TextBlock { Text = message, Margin = new Thickness(0, 12, 0, 0), FontSize = 14, TextWrapping = TextWrapping.Wrap };
        body.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        Grid.SetRow(body, 1);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 24, 0, 0),
        };
        // With danger set, the confirm button takes the Danger appearance to mark a destructive
        // action; otherwise it uses Primary.
        var confirm = new Button { Content = confirmText, Appearance = danger ? ControlAppearance.Danger : ControlAppearance.Primary, MinWidth = 96 };
        var cancel = new Button { Content = cancelText, Appearance = ControlAppearance.Secondary, MinWidth = 96, Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        confirm.Click += (_, _) => { result = true; window.Close(); };
        cancel.Click += (_, _) => window.Close();
        buttons.Children.Add(confirm);
        buttons.Children.Add(cancel);
        Grid.SetRow(buttons, 2);
        root.Children.Add(titleText);
        root.Children.Add(body);
        root.Children.Add(buttons);
        window.Content = root;
        // Keyboard focus starts on cancel, not on the confirm button.
        window.Loaded += (_, _) => cancel.Focus();
        window.ShowDialog();
        return result;
    }
}
