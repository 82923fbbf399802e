/*
 * Base page view model that shows at most one overlay object at a time, together with optional
 * notice and error text. Each Has flag is re-raised whenever its backing property changes.
 * Replacing or closing the overlay disposes the old one if it is IDisposable, and disposing the
 * page disposes any overlay still open before the base cleanup runs.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Billing;

/// <summary>
/// Skupna oblika podstrani s prekrivnim oknom.
/// </summary>
public abstract partial class DialogPageViewModel(ILocalizer loc) : ViewModelBase(loc)
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDialog))]
    private object? _dialog;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))]
    private string? _notice;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    public bool HasDialog => Dialog is not null;
    public bool HasNotice => !string.IsNullOrEmpty(Notice);
    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>
    /// Pri zamenjavi obrazca se prejsnjega zavrze.
    /// </summary>
    public void ShowDialog(object dialog)
    {
        // Opening a new dialog also clears any pending notice.
        Notice = null;
        (Dialog as IDisposable)?.Dispose();
        Dialog = dialog;
    }

    public void CloseDialog()
    {
        (Dialog as IDisposable)?.Dispose();
        Dialog = null;
    }

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    public override void Dispose()
    {
        (Dialog as IDisposable)?.Dispose();
        base.Dispose();
    }
}
