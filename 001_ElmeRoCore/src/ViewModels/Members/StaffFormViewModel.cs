/*
 * Drives an add-or-edit form for a staff member. The constructor seeds every editable property
 * from StaffForm.Initial, and LoadLookupsAsync then fills the city list and, on the V2 API flavor,
 * fetches roles if none were passed in. SaveAsync validates through StaffForm.Validate and shows
 * per-field errors. It then either creates the member or sends the update fields, any photo and a
 * role reassignment, and reports the outcome through Saved or Cancelled. Error keys and the server
 * error are kept unformatted so OnLanguageChanged can re-render them, along with the gender and
 * role labels.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Members;
using ElmeRo.Core.Models;
using ElmeRo.Core.Platform;

namespace ElmeRo.Core.ViewModels.Members;

/// <summary>
/// Add + edit of a staff member — a kind, a role, profile fields, an optional photo.
/// </summary>
public sealed partial class StaffFormViewModel : ViewModelBase
{
    private readonly IMembersApi _api;
    private readonly Access _access;
    private readonly IFilePicker _files;
    private readonly Member? _existing;
    /// <summary>
    /// Starting values. SaveAsync compares against them and BuildRoleOptions reads the starting
    /// role from them; the field is never reassigned after construction.
    /// </summary>
    private readonly StaffFormValues _initial;
    /// <summary>
    /// Replaced by LoadLookupsAsync when it was empty, so a later load with roles already cached
    /// skips the roles call.
    /// </summary>
    private IReadOnlyList<GymRole> _roles;

    public StaffFormViewModel(IMembersApi api, Access access, ILocalizer loc, IFilePicker files, Member? existing, bool isSelf, IReadOnlyList<GymRole> roles)
        : base(loc)
    {
        _api = api;
        _access = access;
        _files = files;
        _existing = existing;
        _roles = roles;
        IsSelf = isSelf;
        _initial = StaffForm.Initial(existing);

        // Backing fields are assigned directly rather than through the generated properties, so no
        // change notifications fire while the object is being built.
        _kind = _initial.Kind;
        _roleId = _initial.RoleId;
        _name = _initial.Name;
        _phone = _initial.Phone;
        _cityId = _initial.CityId;
        _gender = _initial.Gender;
        _birthday = _initial.Birthday;
        _cardNumber = _initial.CardNumber;
        _notes = _initial.Notes;
        // Labels start empty and Translate fills them in place, so a language change relabels the
        // same instances that SelectedGender hands to the view.
        Genders = [new("Male", ""), new("Female", "")];
        Translate();
        // On V2 with an empty roles list this produces no options until LoadLookupsAsync fetches
        // the roles.
        BuildRoleOptions();
    }

    public bool IsEditing => _existing != null;
    public bool IsCreating => !IsEditing;
    public bool IsSelf { get; }

    /// <summary>Role-based staff (v2).</summary>
    public bool IsV2 => _api.Flavor == ApiFlavor.V2;

    public bool IsLegacy => !IsV2;

    /// <summary>You can't change your own role.</summary>
    public bool IsRoleLocked => IsSelf;
    public bool CanPickRole => !IsRoleLocked;

    /// <summary>
    /// Only someone who can create gym admins may create one.
    /// </summary>
    public bool CanPickAdmin => _access.Can("create gym admins") && !IsRoleLocked;

    public string Title => IsEditing ? Loc["Staff_EditTitle"] : Loc["Staff_AddTitle"];

    /// <summary>(wasEdit, reloadProfile).</summary>
    public Action<bool, bool>? Saved { get; init; }

    public Action? Cancelled { get; init; }

    public ObservableCollection<LookupItem> Cities { get; } = [];
    public ObservableCollection<LookupItem> RoleOptions { get; } = [];

    public IReadOnlyList<PickItem> Genders { get; }

    // ── Radio groups ──

    /// <summary>
    /// The kind radio.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAdmin), nameof(IsCaptain))]
    private StaffKind _kind;

    /// <summary>The selected role's id.</summary>
    [ObservableProperty] private int? _roleId;

    /// <summary>
    /// Radio setter. Setting false never changes Kind, and setting true is ignored without
    /// CanPickAdmin. The unconditional notification makes the radio re-read Kind, so a refused
    /// click snaps back.
    /// </summary>
    public bool IsAdmin
    {
        get => Kind == StaffKind.Admin;
        set
        {
            if (value && CanPickAdmin) Kind = StaffKind.Admin;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Same pattern as IsAdmin, but gated only by the self-role lock.
    /// </summary>
    public bool IsCaptain
    {
        get => Kind == StaffKind.Captain;
        set
        {
            if (value && CanPickRole) Kind = StaffKind.Captain;
            OnPropertyChanged();
        }
    }

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _phone;

    [ObservableProperty] private string _password = "";

    [ObservableProperty] private int? _cityId;
    [ObservableProperty] private string? _gender;
    [ObservableProperty] private DateTime? _birthday;
    [ObservableProperty] private string _cardNumber;
    [ObservableProperty] private string _notes;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PhotoName), nameof(HasPhoto))]
    private ImageFile? _photo;

    public string PhotoName => Photo?.FileName ?? Loc["Staff_NoPhoto"];
    public bool HasPhoto => Photo != null;

    /// <summary>
    /// The getter searches on every read, so after a list is rebuilt the selection follows the
    /// stored value rather than an old item.
    /// </summary>
    public PickItem? SelectedGender
    {
        get => Genders.FirstOrDefault(g => g.Value == Gender);
        set { Gender = value?.Value; OnPropertyChanged(); }
    }

    public LookupItem? SelectedCity
    {
        get => Cities.FirstOrDefault(c => c.Id == CityId);
        set { CityId = value?.Id; OnPropertyChanged(); }
    }

    public LookupItem? SelectedRole
    {
        get => RoleOptions.FirstOrDefault(r => r.Id == RoleId);
        set
        {
            // A locked role ignores the change without notifying, so the picker keeps showing the
            // starting role.
            if (IsRoleLocked) return;
            RoleId = value?.Id;
            OnPropertyChanged();
        }
    }

    [ObservableProperty] private string? _nameError;
    [ObservableProperty] private string? _phoneError;
    [ObservableProperty] private string? _passwordError;
    [ObservableProperty] private string? _cityError;
    [ObservableProperty] private string? _genderError;
    [ObservableProperty] private string? _roleError;

    /// <summary>A failed save.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasServerError))]
    private string? _serverErrorText;
    public bool HasServerError => !string.IsNullOrEmpty(ServerErrorText);

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isSaving;

    /// <summary>Kept so a server error translates on a language change.</summary>
    private Func<string>? _serverError;

    /// <summary>
    /// Maps a field name to the localization key from the last validation. Keys rather than texts
    /// are kept so ShowErrors can format them again in a new language.
    /// </summary>
    private Dictionary<string, string> _errorKeys = [];

    /// <summary><c>true</c> when the city list failed to load.</summary>
    [ObservableProperty] private bool _citiesFailed;

    /// <summary>
    /// A fresh snapshot on each read; SaveAsync takes it once so validation and the API calls see
    /// the same values.
    /// </summary>
    public StaffFormValues Values => new()
    {
        Kind = Kind,
        RoleId = RoleId,
        Name = Name,
        Phone = Phone,
        Password = Password,
        CityId = CityId,
        Gender = Gender,
        Birthday = Birthday,
        CardNumber = CardNumber,
        Notes = Notes,
    };

    public async Task LoadLookupsAsync()
    {
        // A city failure only sets CitiesFailed and does not stop the roles fetch below. A roles
        // failure is swallowed, which leaves RoleOptions as it was.
        CitiesFailed = false;
        try
        {
            var cities = await _api.CitiesAsync();
            Cities.Clear();
            // A city without a name shows its id instead; for example, id 7 becomes "#7".
            foreach (var city in cities) Cities.Add(new LookupItem(city.Id, city.Name ?? $"#{city.Id}"));
            // CityId may have been set before its item existed in the list, so the selection is
            // re-read now.
            OnPropertyChanged(nameof(SelectedCity));
        }
        catch (Exception) { CitiesFailed = true; }
        if (IsV2 && _roles.Count == 0)
        {
            try
            {
                var roles = await _api.RolesAsync();
                _roles = roles;      // cache for next time
                BuildRoleOptions();
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Rebuilt when the roles load or the language changes.
    /// </summary>
    private void BuildRoleOptions()
    {
        // Cleared first so repeated calls never duplicate entries. The legacy flavor always ends
        // with an empty list.
        RoleOptions.Clear();
        if (!IsV2) return;
        var grantable = RoleRules.Grantable(_roles, _access).ToList();
        // the current role may not be grantable — keep it as an option so the picker can show it
        if (_initial.RoleId is { } current && grantable.All(r => r.Id != current)
            && _roles.FirstOrDefault(r => r.Id == current) is { } currentRole)
            grantable.Insert(0, currentRole);
        foreach (var role in grantable)
        {
            // Label order: the role's label for the current language, then the localized
            // Role_admin or Role_captain keys for those two names, then the raw name.
            var label = role.Label?.Pick(Loc.Language);
            if (string.IsNullOrEmpty(label))
                label = role.Name is "admin" or "captain" ? Loc["Role_" + role.Name] : role.Name;
            RoleOptions.Add(new LookupItem(role.Id, label));
        }
        // The rebuilt items are new instances, so the picker must re-read its selection.
        OnPropertyChanged(nameof(SelectedRole));
    }

    // ── Commands ──

    [RelayCommand]
    private void PickPhoto()
    {
        // A null result from the picker keeps the current photo.
        if (_files.PickImage(Loc["Staff_ChooseImage"]) is { } picked) Photo = picked;
    }

    [RelayCommand]
    private void ClearPhoto() => Photo = null;

    /// <summary>
    /// IsSaving raises CanExecuteChanged on SaveCommand, which disables saving while a save is in
    /// flight.
    /// </summary>
    private bool CanSave() => !IsSaving;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Clears the previous attempt's server error before validating again.
        SetServerError(null);
        var values = Values;
        _errorKeys = StaffForm.Validate(values, IsEditing, IsV2);
        ShowErrors();
        // Any validation error stops the save before a network call.
        if (_errorKeys.Count > 0) return;

        IsSaving = true;
        try
        {
            if (_existing == null)
            {
                await _api.CreateStaffAsync(values.Kind, values.RoleId, StaffForm.CreateFields(values), Photo);
                // Creation reports wasEdit false, reloadProfile true.
                Saved?.Invoke(false, true);
            }
            else
            {
                var changed = StaffForm.UpdateFields(values, _initial, IsV2);
                // Needs V2, an unlocked role, and a non-null role different from the start. For
                // example, starting role 3 and picked 5 gives true, while a picked null gives
                // false, so clearing a role is never sent.
                var roleChanged = IsV2 && !IsRoleLocked && values.RoleId is { } r && r != _initial.RoleId;
                // nothing changed → back without a network call
                if (changed.Count == 0 && Photo == null && !roleChanged)
                {
                    Cancelled?.Invoke();
                    return;
                }
                // Two separate calls. If the field update succeeds and the role assignment throws,
                // the field update is already stored and the server error is still shown.
                if (changed.Count > 0 || Photo != null) await _api.UpdateStaffAsync(_existing.Id, changed, Photo);
                if (roleChanged) await _api.AssignStaffRoleAsync(_existing.Id, values.RoleId!.Value);
                // The password is cleared after a successful edit only; the create path leaves it
                // set.
                Password = "";
                Saved?.Invoke(true, true);
            }
        }
        catch (Exception ex) { SetServerError(() => ApiErrors.Message(ex, Loc)); }
        finally { IsSaving = false; }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();

    /// <summary>Stored as a function so a language change re-reads it.</summary>
    private void SetServerError(Func<string>? error)
    {
        _serverError = error;
        ServerErrorText = error?.Invoke();
    }

    private string? ErrorFor(string field) =>
        _errorKeys.TryGetValue(field, out var key) ? Loc.Format(key, StaffForm.PasswordMin) : null;

    private void ShowErrors()
    {
        NameError = ErrorFor("name");
        PhoneError = ErrorFor("phone");
        PasswordError = ErrorFor("password");
        CityError = ErrorFor("city");
        GenderError = ErrorFor("gender");
        RoleError = ErrorFor("role");
    }

    private void Translate()
    {
        // Index-based, relying on the fixed order Male then Female set in the constructor.
        Genders[0].Label = Loc["Gender_Male"]; Genders[1].Label = Loc["Gender_Female"];
    }

    protected override void OnLanguageChanged()
    {
        Translate();
        ShowErrors();
        // BuildRoleOptions replaces the items, and it notifies SelectedRole itself.
        BuildRoleOptions();          // role labels are localized
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(PhotoName));
        // Only a failed save leaves a stored function, so a cleared error stays cleared.
        if (_serverError != null) ServerErrorText = _serverError();
    }
}
