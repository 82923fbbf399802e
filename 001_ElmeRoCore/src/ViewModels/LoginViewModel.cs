using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Navigation;
using ElmeRo.Core.Settings;

namespace ElmeRo.Core.ViewModels;

/// <summary>Sign-in screen.</summary>
public sealed partial class LoginViewModel : ViewModelBase
{
    private readonly IAuthService _auth;
    private readonly INavigator _navigator;
    private readonly ISettingsStore _settings;

    // Error translators — kept so a language switch re-translates the shown messages,
    // and cleared together with the message so a switch does not bring it back.
    private Func<string?>? _errorText;
    private Func<string?>? _phoneErrorText;
    private Func<string?>? _passwordErrorText;
    private readonly string? _noticeKey;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string _phone = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string _password = "";

    [ObservableProperty]
    private string? _phoneError;

    [ObservableProperty]
    private string? _passwordError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private bool _isBusy;

    /// <summary>A notice passed in from the previous screen (e.g. session expired).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    private string? _notice;

    public LoginViewModel(IAuthService auth, ILocalizer loc, INavigator navigator, ISettingsStore settings, string? noticeKey = null) : base(loc)
    {
        _auth = auth;
        _navigator = navigator;
        _settings = settings;
        // The key, not the text, is kept so a language switch can re-resolve the notice.
        _noticeKey = noticeKey;
        Notice = noticeKey is null ? null : loc[noticeKey];
    }

    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>Notice row shows only while no error replaces it.</summary>
    public bool HasNotice => !string.IsNullOrEmpty(Notice) && !HasError;

    /// <summary>Raised when sign-in fails with a validation or server error, so the view can move focus to the
    /// top-most error.</summary>
    public event EventHandler? Failed;

    private bool CanSignIn() => !IsBusy;

    partial void OnPhoneChanged(string value)
    {
        // Typing clears the field error only when one is shown, avoiding needless property changes
        // on every keystroke.
        if (_phoneErrorText is not null) SetPhoneError(null);
    }

    partial void OnPasswordChanged(string value)
    {
        if (_passwordErrorText is not null) SetPasswordError(null);
    }

    /// <summary>Our own notice (session expired / signed out) does not survive a new Error.</summary>
    partial void OnErrorChanged(string? value) => OnPropertyChanged(nameof(HasNotice));

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync()
    {
        // Clearing the previous error first means HasError after the await reflects only this
        // attempt.
        SetError(null);
        var phone = PhoneNumber.Normalize(Phone);

        bool invalid = false;
        // Both fields are checked before returning so the user sees every field error at once.
        if (phone.Length == 0) { SetPhoneError(() => Loc["Login_PhoneRequired"]); invalid = true; }
        // Passwords shorter than 6 characters are rejected locally without a server call.
        if (Password.Length < 6) { SetPasswordError(() => Loc["Login_PasswordMin"]); invalid = true; }
        if (invalid) { Failed?.Invoke(this, EventArgs.Empty); return; }

        IsBusy = true;
        try
        {
            var outcome = await _auth.LoginAsync(phone, Password);
            switch (outcome)
            {
                case LoginOutcome.Success:
                    // Only a successful sign-in wipes the password; failures keep it so the user
                    // can retry.
                    Password = "";
                    _navigator.ShowShell();
                    break;

                case LoginOutcome.PlatformAccount:
                    SetError(() => Loc["Login_PlatformAccount"]);
                    break;

                default:
                    SetError(() => Loc["Login_NotAllowed"]);
                    break;
            }
        }
        catch (ApiException ex)
        {
            // The translator captures the exception, so a later language switch re-translates the
            // same server error.
            SetError(() => ApiErrors.ForLogin(ex, Loc));
        }
        catch (Exception) // Any unexpected error — without it the button is left spinning.
        {
            SetError(() => Loc.Format("Login_ErrorUnknown", 0));
        }
        finally
        {
            IsBusy = false;
        }
        // An error was set by one of the failure paths above; Success leaves no error.
        if (HasError) Failed?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ToggleLanguage()
    {
        var next = Loc.Language == "ar" ? "en" : "ar";
        // The choice is saved before applying it, so the language persists even if handlers of the
        // switch fail.
        _settings.Current.Language = next;
        _settings.Save();
        Loc.SetLanguage(next);
    }

    /// <summary>Replaces the error text, remembering the translator for language switches.</summary>
    private void SetError(Func<string?>? f)
    {
        _errorText = f;
        Error = f?.Invoke();
    }

    /// <summary>Field error that a language switch re-translates but input clears.</summary>
    private void SetPhoneError(Func<string?>? f)
    {
        _phoneErrorText = f;
        PhoneError = f?.Invoke();
    }

    private void SetPasswordError(Func<string?>? f)
    {
        _passwordErrorText = f;
        PasswordError = f?.Invoke();
    }

    protected override void OnLanguageChanged()
    {
        // Phone/Password stay language-independent.
        Error = _errorText?.Invoke();
        PhoneError = _phoneErrorText?.Invoke();
        PasswordError = _passwordErrorText?.Invoke();
        Notice = _noticeKey is null ? null : Loc[_noticeKey];
    }
}
