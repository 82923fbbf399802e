/*
 * Two dialog view models that run an async confirm action supplied by the caller. They close
 * through the caller's callback only after that action completes, and they stay open with an error
 * message when it throws. While the action runs, IsBusy disables the confirm command, so a second
 * click cannot start a parallel call. The reason dialog first validates the trimmed text against a
 * length limit, then passes the trimmed reason and the checkbox state.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Billing;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Billing;

/// <summary>
/// Open dialog asking for a required reason for an action, optionally
/// with an extra checkbox.
/// </summary>
public sealed partial class ReasonDialogViewModel : ObservableObject
{
    private readonly ILocalizer _loc;
    /// <summary>
    /// Receives the trimmed reason and the checkbox value, and its task must finish before the
    /// dialog closes.
    /// </summary>
    private readonly Func<string, bool, Task> _onConfirm;
    private readonly Action _close;

    [ObservableProperty] private string _reason = "";
    [ObservableProperty] private bool _isChecked;
    [ObservableProperty] private string? _reasonError;
    [ObservableProperty] private string? _error;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private bool _isBusy;

    public ReasonDialogViewModel(
        ILocalizer loc, string title, string message, Func<string, bool, Task> onConfirm,
        Action close, string? checkboxText = null)
    {
        _loc = loc;
        Title = title;
        Message = message;
        CheckboxText = checkboxText;
        _onConfirm = onConfirm;
        _close = close;
    }

    public string Title { get; }
    public string Message { get; }
    public string? CheckboxText { get; }
    public bool HasCheckbox => !string.IsNullOrEmpty(CheckboxText);

    /// <summary>Validation of the reason text.</summary>
    public static string? Validate(string? reason, ILocalizer loc)
    {
        // Null and whitespace-only input both become empty, so both give the required-reason
        // error. Length is counted after trimming, so "  ab  " counts as 2.
        var value = reason?.Trim() ?? "";
        if (value.Length == 0) return loc["Billing_Error_ReasonRequired"];
        if (value.Length > BillingMath.MaxReason) return loc.Format("Billing_Error_TooLong", BillingMath.MaxReason);
        return null;
    }

    private bool CanConfirm() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmAsync()
    {
        // Validation runs before IsBusy is set, so an invalid reason never reaches the callback
        // and the command stays enabled.
        ReasonError = Validate(Reason, _loc);
        if (ReasonError != null) return;

        IsBusy = true;
        Error = null;
        try
        {
            await _onConfirm(Reason.Trim(), IsChecked);
            // Reached only when the callback succeeds; on failure the dialog stays open with the
            // entered reason kept for a retry.
            _close();
        }
        catch (Exception ex)
        {
            // The exception is turned into text shown inside the dialog instead of being rethrown.
            Error = BillingMath.ErrorMessage(ex, _loc);
        }
        finally
        {
            // Resets on both success and failure, and through NotifyCanExecuteChangedFor this
            // re-enables the confirm command.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => _close();
}

/// <summary>
/// Simple yes/no dialog for actions that need no input.
/// </summary>
public sealed partial class ConfirmDialogViewModel : ObservableObject
{
    private readonly Func<Task> _onConfirm;
    private readonly Action _close;
    /// <summary>
    /// Supplied by the caller to turn a thrown exception into Error text, whereas the reason dialog
    /// always uses BillingMath.ErrorMessage.
    /// </summary>
    private readonly Func<Exception, string> _describe;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private bool _isBusy;

    [ObservableProperty] private string? _error;

    public ConfirmDialogViewModel(
        string title, string message, string confirmText, Func<Task> onConfirm,
        Action close, Func<Exception, string> describe, string? hint = null, bool danger = true)
    {
        Title = title;
        Message = message;
        ConfirmText = confirmText;
        Hint = hint;
        // Because danger defaults to true, a caller that omits it gets IsDanger set.
        IsDanger = danger;
        _onConfirm = onConfirm;
        _close = close;
        _describe = describe;
    }

    public string Title { get; }
    public string Message { get; }
    public string? Hint { get; }
    public string ConfirmText { get; }
    public bool IsDanger { get; }

    private bool CanConfirm() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmAsync()
    {
        IsBusy = true;
        Error = null;
        try
        {
            await _onConfirm();
            _close();
        }
        catch (Exception ex)
        {
            // As in the reason dialog, a failure leaves the dialog open and only sets the message.
            Error = _describe(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => _close();
}
