/*
 * Shows modal WPF-UI message boxes for the app: a confirmation and a single-choice picker built
 * around a combo box. Both public methods build their dialog through Create, which applies the
 * title, button texts, danger styling, main-window ownership, right-to-left layout from the
 * localizer and the app font. They then await ShowDialogAsync and read which button closed it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Platform;
using Wpf.Ui.Controls;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;
using TextBlock = System.Windows.Controls.TextBlock;

namespace ElmeRo.Desktop.Services;

public sealed class DialogService : IDialogService
{
    private readonly ILocalizer _localizer;
    public DialogService(ILocalizer loc)
    {
        _localizer = loc;
    }

    /// <summary>
    /// Resolves true only when the primary (confirm) button closes the dialog; the close button or
    /// dismissing the window yields false.
    /// </summary>
    public async Task<bool> ConfirmAsync(string title, string message, string confirmText, string cancelText, bool danger = false)
    {
        MessageBox box = Create(title, new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 }, confirmText, cancelText, danger);
        return await box.ShowDialogAsync() == MessageBoxResult.Primary;
    }

    public async Task<int?> PickAsync(string title, string message, string fieldLabel, IReadOnlyList<PickOption> options, string confirmText, string cancelText)
    {
        var combo = new ComboBox
        {
            ItemsSource = options,
            DisplayMemberPath = nameof(PickOption.Label),
            MinWidth = 260,
            Margin = new Thickness(0, 6, 0, 0)
        };

        // Preselecting the first option means confirming without touching the combo still returns
        // a choice; with no options nothing is selected.
        if (options.Count > 0)
        {
            combo.SelectedIndex = 0;
        }

        // Gives screen readers the field label as the combo's accessible name, since the visible
        // label TextBlock is not linked to the combo.
        AutomationProperties.SetName(combo, fieldLabel);

        var panel = new StackPanel { MaxWidth = 420 };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = fieldLabel, Margin = new Thickness(0, 14, 0, 0), FontWeight = FontWeights.SemiBold });
        panel.Children.Add(combo);

        MessageBox box = Create(title, panel, confirmText, cancelText, danger: true);
        // With an empty option list the confirm button is disabled, so only cancel can close the
        // dialog.
        box.IsPrimaryButtonEnabled = options.Count > 0;

        // Cancel, or no selected item, gives null; otherwise the chosen option's Id, e.g. picking
        // the second of options with Ids 7 and 9 returns 9.
        if (await box.ShowDialogAsync() != MessageBoxResult.Primary || combo.SelectedItem is not PickOption chosen)
        {
            return null;
        }

        return chosen.Id;
    }

    private MessageBox Create(string title, object content, string confirmText, string cancelText, bool danger)
    {
        var box = new MessageBox
        {
            Title = title,
            Content = content,
            PrimaryButtonText = confirmText,
            CloseButtonText = cancelText,
            PrimaryButtonAppearance = danger ? ControlAppearance.Danger : ControlAppearance.Primary,
            Owner = Application.Current?.MainWindow,
            FlowDirection = _localizer.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        };

        // Uses the application's AppFont resource when it exists and is a FontFamily, else Segoe
        // UI; without Application.Current the box also gets no owner.
        box.FontFamily = Application.Current?.TryFindResource("AppFont") as System.Windows.Media.FontFamily ?? new System.Windows.Media.FontFamily("Segoe UI");

        return box;
    }
}
