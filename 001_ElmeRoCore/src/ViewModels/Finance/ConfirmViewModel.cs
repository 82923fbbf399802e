using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Finance;

/// <summary>
/// The generic "are you sure" overlay, shared by delete and merge flows.
/// <para>
/// The action is async and the card stays open while it runs. <see cref="IsBusy"/> disables the
/// Confirm button, and a failure leaves the card open with the message. Success invokes the supplied
/// close callback.
/// </para>
/// <para>
/// Cancel simply invokes the close callback.
/// </para>
/// </summary>
public sealed partial class ConfirmViewModel(
    ILocalizer loc, string message, string? hint, Func<Task> action, Action close) : ObservableObject
{
    public string Title => loc["Fin_ConfirmDeletion"];
    public string Message { get; } = message;

    /// <summary>Optional line shown under the message; null or empty hides it.</summary>
    public string? Hint { get; } = hint;
    public bool HasHint => !string.IsNullOrEmpty(Hint);

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;
    public bool HasError => !string.IsNullOrEmpty(Error);

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmAsync()
    {
        // Setting busy first disables Confirm through CanConfirm, so a second tap can't run the
        // action twice while it is awaited.
        IsBusy = true;
        // Clear the previous failure so a retry doesn't keep showing the old message.
        Error = null;
        try
        {
            await action();
            // Close only runs once the action has completed, so any failure keeps the card open.
            close();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A cancelled action is let through instead of being shown as an error message.
            Error = FinanceErrors.ForWrite(ex, loc);
        }
        finally { IsBusy = false; }
    }

    /// <summary>Closes the overlay without running the action.</summary>
    [RelayCommand]
    private void Cancel() => close();

    private bool CanConfirm() => !IsBusy;
}
