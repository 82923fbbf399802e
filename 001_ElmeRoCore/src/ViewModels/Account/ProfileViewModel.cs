/*
 * Backs the signed-in user's profile page with three parts: identity read from the session's
 * current user, an editable name, phone and image form plus a password-change form, and, on v2
 * only, a list of the user's own sign-in sessions. LoadAsync resets the form and, on v2, loads the
 * sessions and hands LoadDevicesAsync to StartAutoRefresh for periodic reloads. Saving and
 * password changes branch on IsV2 between two security API paths. Identity properties are computed
 * from the session, so they are re-raised by hand after a save or a language change. Ending
 * sessions goes through one RevokeAsync path, guarded by IsRevoking, that reloads the list
 * afterwards.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Account;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Formatting;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Platform;
using ElmeRo.Core.Security;
using ElmeRo.Core.ViewModels.Security;
using System.Collections.ObjectModel;

namespace ElmeRo.Core.ViewModels.Account
{
    /// <summary>
    /// The signed-in member's own account page: identity, personal info, password, and their
    /// devices. The device list is gated on <see cref="IsV2"/>.
    /// </summary>
    public sealed partial class ProfileViewModel : PageViewModelBase
    {
        /// <summary>
        /// Interval handed to StartAutoRefresh together with LoadDevicesAsync, so the device list
        /// is reloaded every 30 seconds.
        /// </summary>
        public static readonly TimeSpan LiveRefresh = TimeSpan.FromSeconds(30);

        private readonly IElmeRoApi _api;
        private readonly ISecurityApi _security;
        private readonly ISessionContext _session;
        private readonly PageServices _services;

        public ProfileViewModel(IElmeRoApi api, ISessionContext session, PageServices services,
            ILocalizer loc, TimeProvider clock) : base(loc, services.Dispatcher, clock)
        {
            _api = api;
            _security = services.Security;
            _session = session;
            _services = services;

            // Read once here into a get-only property, so this instance keeps the flag value it
            // was built with.
            IsV2 = services.Flags.IsV2;
            // Fills Name and Phone from the session user so the form is not blank before LoadAsync
            // runs.
            ResetInfo();
        }

        /// <summary>Whether the deployment is v2.</summary>
        public bool IsV2 { get; }

        /// <summary>The inverse of <see cref="IsV2"/>.</summary>
        public bool IsLegacy => !IsV2;

        // Identity.

        private User? User => _session.Current?.User;

        /// <summary>
        /// Empty when there is no session or user, which sends Initials to its "?" case.
        /// </summary>
        public string UserName => User?.Name ?? "";

        public string Initials
        {
            get
            {
                // RemoveEmptyEntries drops the empty pieces that repeated spaces would leave, so
                // every part has at least one character. For example, "  sara  al  amin" gives
                // "SA", "sara" gives "S", and "" gives "?".
                string[] parts = UserName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return parts.Length switch
                {
                    0 => "?",
                    1 => parts[0].Substring(0, 1).ToUpperInvariant(),
                    _ => (parts[0].Substring(0, 1) + parts[1].Substring(0, 1)).ToUpperInvariant(),
                };
            }
        }

        public string RoleLabel
        {
            get
            {
                // The label key is "Role_" plus the lowercased enum name, so a member named Admin
                // would look up "Role_admin". With no session it returns an empty string.
                Role? real = _session.Current?.RealRole;
                return real is { } r ? Loc["Role_" + r.ToString().ToLowerInvariant()] : "";
            }
        }

        public string? GymName => User?.Gym?.Name;
        public bool HasGym => !string.IsNullOrEmpty(GymName);
        public string UserPhone => User?.Phone ?? "";
        /// <summary>
        /// A whitespace-only URL counts as no image, so HasImage is false for it.
        /// </summary>
        public string? ImageUrl => string.IsNullOrWhiteSpace(User?.ImageUrl) ? null : User!.ImageUrl;
        public bool HasImage => ImageUrl != null;

        /// <summary>
        /// The parse check runs first, so DateText is only reached for a CreatedAt that parses;
        /// otherwise MemberSince is null and HasMemberSince is false.
        /// </summary>
        public string? MemberSince => BaghdadTime.Parse(User?.CreatedAt) is null
            ? null
            : BaghdadTime.DateText(User!.CreatedAt);

        public bool HasMemberSince => MemberSince != null;
        public string MemberSinceLabel => Loc["Profile_MemberSince"];

        // Personal info.

        [ObservableProperty]
        private string _name = "";

        [ObservableProperty]
        private string _phone = "";

        /// <summary>
        /// A newly picked file waiting to be saved, separate from ImageUrl, which comes from the
        /// stored user.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasImagePreview), nameof(ImageFileName))]
        private FileUpload? _image;

        [ObservableProperty]
        private string _nameError;

        [ObservableProperty]
        private string _phoneError;

        [ObservableProperty]
        private string? _imageError;

        /// <summary>
        /// Toggling this re-evaluates CanSaveInfo, so the save command is disabled while a save is
        /// running.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveInfoCommand))]
        private bool _isSavingInfo;

        public bool HasImagePreview => Image != null;
        public string ImageFileName => Image?.FileName ?? "";

        // Password.

        [ObservableProperty]
        private string _currentPassword = "";

        /// <summary>
        /// Each edit of the new password re-raises the strength meter properties that derive from
        /// it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Strength), nameof(StrengthLabel), nameof(StrengthAccent), nameof(HasNewPassword))]
        private string _newPassword = "";

        [ObservableProperty]
        private string _confirmPassword = "";

        [ObservableProperty]
        private string? _currentPasswordError;

        [ObservableProperty]
        private string? _newPasswordError;

        [ObservableProperty]
        private string? _confirmPasswordError;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ChangePasswordCommand))]
        private bool _isChangingPassword;

        public bool HasNewPassword => NewPassword.Length > 0;

        public int Strength => ProfileMath.Strength(NewPassword);

        public string StrengthLabel => Loc[$"Profile_Strength{Strength}"];

        /// <summary>
        /// Strength 0 or 1 maps to red, 2 to yellow, 3 to teal and anything higher to green.
        /// StrengthLabel uses the same number, so strength 2 reads "Profile_Strength2".
        /// </summary>
        public string StrengthAccent => Strength switch
        {
            <= 1 => "Accent.Red",
            2 => "Accent.Yellow",
            3 => "Accent.Teal",
            _ => "Accent.Green",
        };

        /// <summary>
        /// v2 appends a second hint sentence after the shared one.
        /// </summary>
        public string PasswordHint =>
            IsV2 ? Loc["Profile_PasswordHint"] + " " + Loc["Profile_PasswordHintV2"] : Loc["Profile_PasswordHint"];

        // Devices.

        public ObservableCollection<MyDeviceViewModel> Devices { get; } = new();

        /// <summary>
        /// Sorted source list from the server. Devices holds the rows projected from it by
        /// BuildDevices, while HasOtherOpen and EndOthersAsync count from this list directly.
        /// </summary>
        private IReadOnlyList<AuthSession> _devices = Array.Empty<AuthSession>();

        [ObservableProperty]
        private bool _isDevicesLoading;

        [ObservableProperty]
        private string? _devicesError;

        [ObservableProperty]
        private bool _isRevoking;

        public bool HasOtherOpen => _devices.Any(d => !d.IsCurrent && SessionMath.IsOpen(d));

        /// <summary>
        /// The empty state shows only after loading has finished with no rows and no error, and it
        /// is always false on legacy.
        /// </summary>
        public bool DevicesEmpty => IsV2 && !IsDevicesLoading && Devices.Count == 0 && DevicesError == null;

        /// <summary>
        /// Fresh every visit. Resets the form and, on v2, loads the device list and keeps it refreshed.
        /// </summary>
        [RelayCommand]
        public async Task LoadAsync()
        {
            // Resetting on every visit throws away any unsaved edits from an earlier visit.
            ResetInfo();

            if (!IsV2)
            {
                return;
            }

            await LoadDevicesAsync();
            // Auto-refresh starts only after the first load has completed.
            StartAutoRefresh(LiveRefresh, LoadDevicesAsync);
        }

        public async Task LoadDevicesAsync()
        {
            if (!IsV2)
            {
                return;
            }

            // The spinner shows only when there are no rows yet, so background refreshes leave the
            // current rows on screen.
            IsDevicesLoading = Devices.Count == 0;
            try
            {
                IReadOnlyList<AuthSession> sessions = await _security.GetMySessionsAsync();
                // Puts the current session first, then open sessions before closed ones. LINQ
                // ordering is stable, so ties keep the server's order.
                _devices = sessions
                    .OrderByDescending(d => d.IsCurrent)
                    .ThenByDescending(d => SessionMath.IsOpen(d))
                    .ToList();
                DevicesError = null;
                BuildDevices();
            }
            catch (Exception ex)
            {
                // On failure _devices and the rows keep their previous contents and only the error
                // text is set.
                DevicesError = ApiErrors.Describe(ex, Loc);
            }
            finally
            {
                IsDevicesLoading = false;
                // DevicesEmpty is computed and depends on loading and error state, so it is raised
                // here explicitly.
                OnPropertyChanged(nameof(DevicesEmpty));
            }
        }

        // Commands.

        [RelayCommand]
        private async Task PickImageAsync()
        {
            FileUpload? image = await _services.Files.PickImageAsync();
            // A null result means the picker was dismissed, and the current pick is kept.
            if (image != null)
            {
                Image = image;
                ImageError = null;
            }
        }

        [RelayCommand]
        private void ClearImage() => Image = null;

        private bool CanSaveInfo() => !IsSavingInfo;

        [RelayCommand(CanExecute = nameof(CanSaveInfo))]
        public async Task SaveInfoAsync()
        {
            // Both fields are validated before returning so both errors can show at once.
            NameError = ProfileMath.ValidateName(Name, Loc);
            PhoneError = ProfileMath.ValidatePhone(Phone, Loc);
            ImageError = null;
            if (NameError != null || PhoneError != null)
            {
                return;
            }

            // The update is built from the form and the current user. When it is empty, no request
            // is sent and an info notice is shown instead.
            ProfileUpdate update = ProfileMath.Payload(Name, Phone, Image, User);
            if (update.IsEmpty)
            {
                ShowNotice(NoticeKind.Info, Loc["Profile_NoChanges"]);
                return;
            }

            IsSavingInfo = true;
            try
            {
                if (IsV2)
                {
                    await _security.UpdateMyProfileAsync(update.Name, update.Phone, update.Image);
                }
                else
                {
                    await _security.UpdateLegacyProfileAsync(update);
                }

                try
                {
                    // Refreshes the session's user so the identity properties show the saved
                    // values. Every failure except Unauthorized is swallowed; Unauthorized goes on
                    // to the outer catch and ShowFailure.
                    await SessionRefresh.RefreshUserAsync(_api, _session);
                }
                catch (Exception ex) when (ex is not ApiException { Kind: ApiErrorKind.Unauthorized })
                {
                    // The save succeeded even if the local copy could not be refreshed.
                }

                // Runs after the refresh so the form picks up the new stored name and phone.
                ResetInfo();
                RaiseIdentity();
                ShowNotice(NoticeKind.Success, Loc["Profile_Saved"]);
            }
            catch (ApiException ex) when (ex.Kind == ApiErrorKind.Validation && ex.FieldErrors.Count > 0)
            {
                // Shows the first server message for each of the "name", "phone" and "image" keys
                // under its field, and clears the fields that have no key.
                NameError = ex.FieldErrors.TryGetValue("name", out string[]? n) ? n[0] : null;
                PhoneError = ex.FieldErrors.TryGetValue("phone", out string[]? p) ? p[0] : null;
                ImageError = ex.FieldErrors.TryGetValue("image", out string[]? i) ? i[0] : null;

                // The validation errors named only other keys, so a general notice is shown
                // instead.
                if (NameError == null && PhoneError == null && ImageError == null)
                {
                    ShowNotice(NoticeKind.Error, ex.FirstMessage ?? Loc["Error_Generic"]);
                }
            }
            catch (Exception ex)
            {
                ShowFailure(ex);
            }
            finally
            {
                IsSavingInfo = false;
            }
        }

        private void ResetInfo()
        {
            Name = User?.Name ?? "";
            Phone = User?.Phone ?? "";
            Image = null;
            NameError = PhoneError = ImageError = null;
        }

        /// <summary>
        /// All three validators run so every field shows its error at once. ValidateNew also
        /// receives the current password, and ValidateConfirm compares against the new one.
        /// </summary>
        public bool ValidatePassword()
        {
            CurrentPasswordError = ProfileMath.ValidateCurrent(CurrentPassword, Loc);
            NewPasswordError = ProfileMath.ValidateNew(NewPassword, CurrentPassword, Loc);
            ConfirmPasswordError = ProfileMath.ValidateConfirm(ConfirmPassword, NewPassword, Loc);
            return CurrentPasswordError == null && NewPasswordError == null && ConfirmPasswordError == null;
        }

        private bool CanChangePassword() => !IsChangingPassword;

        [RelayCommand(CanExecute = nameof(CanChangePassword))]
        public async Task ChangePasswordAsync()
        {
            if (!ValidatePassword())
            {
                return;
            }

            // Each early return below still reaches the finally block, which clears
            // IsChangingPassword.
            IsChangingPassword = true;
            try
            {
                if (IsV2)
                {
                    try
                    {
                        await _security.ChangeMyPasswordAsync(
                            CurrentPassword, NewPassword, ConfirmPassword);
                    }
                    catch (ApiException ex)
                        when (ex.Kind == ApiErrorKind.Validation && ex.FieldErrors.ContainsKey("current_password"))
                    {
                        // A current_password error becomes the fixed "wrong current password" text
                        // under that field instead of the server's own message.
                        CurrentPasswordError = Loc["Profile_ErrCurrentWrong"];
                        return;
                    }
                    catch (ApiException ex) when (ex.Kind == ApiErrorKind.Validation)
                    {
                        ShowNotice(NoticeKind.Error, ex.ServerMessage ?? ex.FirstMessage ?? Loc["Error_Generic"]);
                        return;
                    }
                }
                else if (!await ChangeLegacyAsync())
                {
                    return;
                }

                // The entries are cleared only after success, so a failed attempt leaves what was
                // typed.
                CurrentPassword = NewPassword = ConfirmPassword = "";
                CurrentPasswordError = NewPasswordError = ConfirmPasswordError = null;

                // The v2 message differs from legacy, and the reload that follows shows any
                // changes to the device list.
                ShowNotice(NoticeKind.Success,
                    Loc[IsV2 ? "Profile_PasswordChangedOthers" : "Profile_PasswordChanged"]);

                if (IsV2)
                {
                    await LoadDevicesAsync();
                }
            }
            catch (Exception ex)
            {
                ShowFailure(ex);
            }
            finally
            {
                IsChangingPassword = false;
            }
        }

        /// <summary>
        /// v1 has no change-password endpoint: the current password is checked by signing in,
        /// the scratch token is retired, and the new password goes through the profile update.
        /// </summary>
        private async Task<bool> ChangeLegacyAsync()
        {
            LoginResponse login;
            try
            {
                // Checks the current password by signing in with the session user's normalized
                // phone. Unauthorized or Validation means a wrong password; other exceptions
                // propagate to ChangePasswordAsync's general catch.
                login = await _api.LoginAsync(PhoneNumber.Normalize(User?.Phone), CurrentPassword);
            }
            catch (ApiException ex)
                when (ex.Kind is ApiErrorKind.Unauthorized or ApiErrorKind.Validation)
            {
                CurrentPasswordError = Loc["Profile_ErrCurrentWrong"];
                return false;
            }

            // A sign-in that returns no token is treated as a rejection.
            if (string.IsNullOrEmpty(login.Token))
            {
                CurrentPasswordError = Loc["Profile_ErrCurrentWrong"];
                return false;
            }

            try
            {
                // Logs out the token the check just created, and any failure doing so is ignored.
                await _security.LogoutTokenAsync(login.Token);
            }
            catch (Exception)
            {
                // Retiring a scratch token must not fail the change.
            }

            // A profile update with NewPassword as its only non-null argument.
            await _security.UpdateLegacyProfileAsync(new ProfileUpdate(null, null, NewPassword, null));
            return true;
        }

        [RelayCommand]
        public async Task EndDeviceAsync(MyDeviceViewModel? device)
        {
            // Rows that cannot be ended are skipped. IsRevoking stops a second revoke from
            // starting while one is in flight.
            if (device is null || !device.CanEnd || IsRevoking)
            {
                return;
            }

            bool confirmed = await _services.Confirm.ConfirmAsync(
                Loc["Sessions_EndTitle"], Loc["Sessions_EndMineBody"],
                Loc["Sessions_End"], destructive: true);
            if (!confirmed) return;

            await RevokeAsync(() => _security.RevokeMySessionAsync(device.Session.Id), "Sessions_Ended");
        }

        [RelayCommand]
        public async Task EndOthersAsync()
        {
            // Uses the same predicate as HasOtherOpen, and the count is shown in the confirmation
            // body.
            int others = _devices.Count(d => !d.IsCurrent && SessionMath.IsOpen(d));
            if (others == 0 || IsRevoking)
            {
                return;
            }

            bool confirmed = await _services.Confirm.ConfirmAsync(
                Loc["Sessions_EndOthersTitle"], Loc.Format("Sessions_EndOthersBody", others),
                Loc["Sessions_EndOthers"], destructive: true);
            if (!confirmed) return;

            await RevokeAsync(_security.RevokeOtherSessionsAsync, "Sessions_EndedOthers");
        }

        /// <summary>
        /// Shared path for both end actions: it sets the busy flag, runs the revoke, shows the
        /// success notice and reloads the list. Any failure goes to ShowFailure.
        /// </summary>
        private async Task RevokeAsync(Func<CancellationToken, Task> revoke, string successKey)
        {
            IsRevoking = true;
            try
            {
                await revoke(CancellationToken.None);
                ShowNotice(NoticeKind.Success, Loc[successKey]);
                await LoadDevicesAsync();
            }
            catch (Exception ex)
            {
                ShowFailure(ex);
            }
            finally
            {
                IsRevoking = false;
            }
        }

        /// <summary>
        /// Adapter for revoke calls that take no token, which ignores the token the main overload
        /// passes.
        /// </summary>
        private Task RevokeAsync(Func<Task> revoke, string successKey) =>
            RevokeAsync(_ => revoke(), successKey);

        // Projection.

        private void BuildDevices()
        {
            // One timestamp serves every row so their relative times stay consistent.
            DateTimeOffset now = Clock.GetUtcNow();
            // Rows are rebuilt in full from _devices, and their labels are localized at this
            // point.
            Devices.Clear();
            foreach (AuthSession s in _devices)
            {
                Devices.Add(new MyDeviceViewModel(
                    s,
                    SessionMath.DeviceSummary(s),
                    AuditLabels.Of(Loc, "SessionStatus", s.Status),
                    SessionMath.StatusAccent(s.Status),
                    BaghdadTime.DateTimeText(s.LoginAt, withSeconds: false),
                    BaghdadTime.Relative(s.LastActiveAt, Loc, now),
                    s.Ip ?? Loc["Dash"],
                    AuditLabels.Surface(s.Surface, Loc),
                    s.IsCurrent,
                    SessionMath.IsOpen(s) && !s.IsCurrent));
            }

            // Both properties are computed from the rows, so they are raised after each rebuild.
            OnPropertyChanged(nameof(HasOtherOpen));
            OnPropertyChanged(nameof(DevicesEmpty));
        }

        /// <summary>
        /// Identity properties read the session and do not notify on their own. They are raised
        /// after a save and after a language change.
        /// </summary>
        private void RaiseIdentity()
        {
            foreach (string n in new[]
            {
                nameof(UserName), nameof(Initials), nameof(RoleLabel), nameof(GymName), nameof(HasGym),
                nameof(UserPhone), nameof(ImageUrl), nameof(HasImage), nameof(MemberSince), nameof(HasMemberSince),
            })
            {
                OnPropertyChanged(n);
            }
        }

        protected override void OnLanguageChanged()
        {
            RaiseIdentity();
            OnPropertyChanged(nameof(MemberSinceLabel));
            OnPropertyChanged(nameof(StrengthLabel));
            OnPropertyChanged(nameof(PasswordHint));

            // Rebuilt because the row labels were localized when the rows were built.
            BuildDevices();

            // Revalidates only when errors are showing, so an untouched form does not gain errors
            // on a language switch. Any server-sent field message is replaced by local validation
            // text.
            if (NameError != null || PhoneError != null)
            {
                NameError = ProfileMath.ValidateName(Name, Loc);
                PhoneError = ProfileMath.ValidatePhone(Phone, Loc);
            }
            // ValidatePassword re-localizes all three password errors together.
            if (CurrentPasswordError != null || NewPasswordError != null || ConfirmPasswordError != null)
            {
                ValidatePassword();
            }
        }
    }
}
