using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Account;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Platform;
using ElmeRo.Core.ViewModels.Security;

namespace ElmeRo.Core.ViewModels.Account;

/// <summary>
/// Gym-profile-edit page: name, city, gender, coordinates, logo, and — on V2 only — the
/// contact phone / address.
///
/// <para>
/// V2 loads the gym together with its contact and saves both; legacy loads and saves the
/// gym row only, and skips the save when nothing changed. Phone and address do not exist
/// on legacy, so that section simply isn't shown.
/// </para>
/// </summary>
public sealed partial class GymProfileViewModel : PageViewModelBase
{
    private readonly IElmeRoApi _api;
    private readonly ISecurityApi _security;
    private readonly ISessionContext _session;
    private readonly PageServices _services;
    private readonly IExternalLauncher _launcher;
    private GymProfile? _gym;

    public GymProfileViewModel(IElmeRoApi api, ISessionContext session, PageServices services,
        IExternalLauncher launcher, ILocalizer loc, TimeProvider clock) : base(loc, services.Dispatcher, clock)
    {
        _api = api;
        _security = services.Security;
        _session = session;
        _services = services;
        _launcher = launcher;
        IsV2 = services.Flags.IsV2;
        // Ids of zero or below count as no gym, so a legacy login with such an id gets the "no
        // gym" state instead of a failing request.
        LegacyGymId = session.Current?.User.Gym?.Id is > 0 and var g ? g : null;
        // HasNoGym only applies to legacy. LoadAsync returns early and CanSave stays false, so no
        // code reaches LegacyGymId!.Value while it is null.
        HasNoGym = !IsV2 && LegacyGymId is null;
        BuildGenderOptions();
    }

    public bool IsV2 { get; }
    public bool IsLegacy => !IsV2;

    /// <summary>A legacy login pointing at no gym. V2 always has one by construction.</summary>
    public int? LegacyGymId { get; }
    public bool HasNoGym { get; }
    public bool ShowContent => !HasNoGym && !HasPageError;

    private IReadOnlyList<CityRef> _cities = [];
    [ObservableProperty] private IReadOnlyList<OptionItem> _cityOptions = [];
    [ObservableProperty] private IReadOnlyList<OptionItem> _genderOptions = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CardName))]
    private string _name = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CardCity), nameof(HasCardCity))]
    private string _cityId = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CardGender), nameof(HasCardGender))]
    private string _gender = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FormMapUrl), nameof(CanCheckOnMap))]
    private string _lat = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FormMapUrl), nameof(CanCheckOnMap))]
    private string _long = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLogoPreview), nameof(LogoFileName))]
    private FileUpload? _logo;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLogoUrl))]
    private string? _logoUrl;
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _addressAr = "";
    [ObservableProperty] private string _addressEn = "";

    [ObservableProperty] private string? _nameError;
    [ObservableProperty] private string? _cityError;
    [ObservableProperty] private string? _latError;
    [ObservableProperty] private string? _longError;
    [ObservableProperty] private string? _phoneError;
    [ObservableProperty] private string? _addressError;
    [ObservableProperty] private string? _logoError;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private bool _isSaving;
    [ObservableProperty] private bool _isLocating;

    public bool HasLogoPreview => Logo is not null;
    public bool HasLogoUrl => !string.IsNullOrEmpty(LogoUrl);
    public string LogoFileName => Logo?.FileName ?? "";

    /// <summary>Name for the preview card; em-dash until a gym has one.</summary>
    public string CardName => string.IsNullOrWhiteSpace(_gym?.Name) ? Loc["Dash"] : _gym!.Name!;
    /// <summary>
    /// The city name embedded in the gym wins. Otherwise it is looked up by id in the loaded city
    /// list.
    /// </summary>
    public string? CardCity => _gym?.City?.Name ?? _cities.FirstOrDefault(c => c.Id == _gym?.CityId)?.Name;
    public bool HasCardCity => !string.IsNullOrEmpty(CardCity);
    public string? CardGender
    {
        get
        {
            // Gender is shown on the card only on V2, and only when it normalizes to a known
            // value.
            if (!IsV2 || GymProfileMath.NormalizeGender(_gym?.Gender) is not { } g) return null;
            return Loc[$"GymProfile_Gender_{g}"];
        }
    }
    public bool HasCardGender => !string.IsNullOrEmpty(CardGender);

    /// <summary>V2 only — phone lives on <c>/gym/contact</c>, not on the gym row.</summary>
    public string? CardPhone => IsV2 ? _contactPhone : null;
    public bool HasCardPhone => !string.IsNullOrEmpty(CardPhone);

    /// <summary>The saved gym location, for the separate data card's "view on map".</summary>
    public string? SavedMapUrl => GymProfileMath.MapUrl(_gym?.Lat, _gym?.Long);
    public bool HasSavedMap => SavedMapUrl is not null;

    /// <summary>
    /// The coordinates currently in the form — so "check on map" reflects an unsaved
    /// position change rather than yesterday's.
    /// </summary>
    public string? FormMapUrl => GymProfileMath.MapUrl(Lat, Long);
    public bool CanCheckOnMap => IsV2 && FormMapUrl is not null;

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (HasNoGym) return;
        PageError = null;
        IsLoading = true;
        try
        {
            // Cities load alongside the gym and are awaited last. If they fail, the fallback reads
            // _gym, so it may hold only the gym's own city, or nothing if the gym had not arrived
            // yet.
            var citiesTask = LoadCitiesAsync();
            if (IsV2)
            {
                var gymTask = _security.GetMyGymAsync();
                var contactTask = _security.GetGymContactAsync();
                _gym = await gymTask;
                GymContact? contact = null;
                try { contact = await contactTask; }
                catch (Exception ex) when (ex is not ApiException { Kind: ApiErrorKind.Unauthorized })
                {
                    // The gym loaded but the contact did not. Without it phone/address stay
                    // blank, so say so rather than silently show blanks. 401 is the global
                    // redirect.
                    ShowFailure(ex);
                }
                Fill(_gym, contact);
            }
            else
            {
                _gym = await _security.GetLegacyGymAsync(LegacyGymId!.Value);
                Fill(_gym, null);
            }
            await citiesTask;
        }
        catch (Exception ex) { FailPage(ex); }
        finally
        {
            IsLoading = false;
            // ShowContent depends on HasPageError, which FailPage may have just set, and it has no
            // generated change notice of its own.
            OnPropertyChanged(nameof(ShowContent));
        }
    }

    private async Task LoadCitiesAsync()
    {
        try { _cities = await _security.GetCitiesAsync(IsV2); }
        catch (Exception) { _cities = _gym?.City is { } c ? [c] : []; }
        BuildCityOptions();
    }

    private void Fill(GymProfile? gym, GymContact? contact)
    {
        Name = gym?.Name ?? "";
        // Invariant culture keeps the id in the same text form as the option keys built in
        // BuildCityOptions, so the picker can match them.
        CityId = gym?.CityId is > 0 ? gym.CityId!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        Gender = GymProfileMath.NormalizeGender(gym?.Gender) ?? "";
        Lat = gym?.Lat ?? "";
        Long = gym?.Long ?? "";
        LogoUrl = gym?.LogoUrl;
        Logo = null;
        Phone = contact?.Phone ?? "";
        AddressAr = contact?.Address?.Ar ?? "";
        AddressEn = contact?.Address?.En ?? "";
        // The card phone comes from the last loaded contact, not the Phone field, so unsaved edits
        // do not show on the card.
        _contactPhone = contact?.Phone;
        ClearErrors();
        // The card properties read _gym rather than the form fields, so they are raised by hand
        // after every load.
        RaiseCard();
    }

    private void RaiseCard()
    {
        foreach (var p in new[] { nameof(CardName), nameof(CardCity), nameof(HasCardCity),
            nameof(CardGender), nameof(HasCardGender), nameof(CardPhone), nameof(HasCardPhone),
            nameof(SavedMapUrl), nameof(HasSavedMap) })
            OnPropertyChanged(p);
    }

    [RelayCommand] private async Task PickLogoAsync()
    {
        if (await _services.Files.PickImageAsync() is { } f) { Logo = f; LogoError = null; }
    }

    [RelayCommand] private void ClearLogo() => Logo = null;

    [RelayCommand]
    public async Task UseMyLocationAsync()
    {
        // The IsLocating check drops repeated taps while a location request is still pending.
        if (!IsV2 || IsLocating) return; // this section does not exist on legacy
        IsLocating = true;
        try
        {
            var pos = await _services.Location.GetCurrentAsync();
            if (pos is null) { ShowNotice(NoticeKind.Error, Loc["GymProfile_LocateFailed"]); return; }
            // Coordinates are stored as rounded strings so they go through the same text
            // validation as typed input.
            Lat = GymProfileMath.RoundCoordinate(pos.Value.Latitude);
            Long = GymProfileMath.RoundCoordinate(pos.Value.Longitude);
            LatError = LongError = null;
        }
        catch (Exception) { ShowNotice(NoticeKind.Error, Loc["GymProfile_LocateFailed"]); }
        finally { IsLocating = false; }
    }

    /// <summary>Opens the coordinates being edited. No network.</summary>
    [RelayCommand]
    private void CheckOnMap() { if (FormMapUrl is { } url) _launcher.Open(url); }

    /// <summary>Opens the gym's data-card coordinates — the saved ones, not the form.</summary>
    [RelayCommand]
    private void OpenSavedMap() { if (SavedMapUrl is { } url) _launcher.Open(url); }

    public bool Validate()
    {
        ClearErrors();
        NameError = GymProfileMath.ValidateName(Name, Loc);
        if (IsV2)
        {
            // Each coordinate is checked together with its partner, with limits of 90 for latitude
            // and 180 for longitude, so one filled in without the other can be flagged.
            LatError = GymProfileMath.ValidateCoordinate(Lat, Long, 90, Loc);
            LongError = GymProfileMath.ValidateCoordinate(Long, Lat, 180, Loc);
            PhoneError = GymProfileMath.ValidatePhone(Phone, Loc);
        }
        // On legacy only NameError can be set, because the other three are cleared above and never
        // assigned.
        return NameError is null && LatError is null && LongError is null && PhoneError is null;
    }

    private bool CanSave() => !IsSaving && !HasNoGym;

    [RelayCommand(CanExecute = nameof(CanSave))]
    public async Task SaveAsync()
    {
        if (!Validate()) return;
        // Blank, non-numeric, zero or negative city ids are sent as no city.
        int? cityId = int.TryParse(CityId, out var c) && c > 0 ? c : null;
        IsSaving = true;
        try
        {
            if (IsV2)
            {
                // The gym row is saved before the contact. If the contact save fails, the gym
                // change is already stored and the failure is reported through the catch blocks
                // below.
                await _security.UpdateMyGymAsync(GymProfileMath.V2Payload(
                    Name, cityId, Gender == "" ? null : Gender, Lat, Long, Logo));
                await _security.UpdateGymContactAsync(
                    GymProfileMath.ContactPayload(Phone, AddressAr, AddressEn));
            }
            else
            {
                // The legacy payload is built against the loaded _gym, so unchanged fields can be
                // left out. It comes back empty when nothing differs.
                var payload = GymProfileMath.LegacyPayload(Name, cityId, Logo, _gym);
                if (payload.IsEmpty)
                {
                    // A bare PUT rewrites nothing, so don't claim "saved".
                    ShowNotice(NoticeKind.Info, Loc["Profile_NoChanges"]);
                    return;
                }
                await _security.UpdateLegacyGymAsync(LegacyGymId!.Value, payload);
            }
            ShowNotice(NoticeKind.Success, Loc["GymProfile_Saved"]);
            // The reload runs only after a successful save, so the card and _gym never show values
            // the server rejected.
            await ReloadAfterSaveAsync();
        }
        catch (ApiException ex) when (ex.Kind == ApiErrorKind.Validation && ex.FieldErrors.Count > 0)
        { ApplyFieldErrors(ex); }
        catch (Exception ex) { ShowFailure(ex); }
        finally { IsSaving = false; }
    }

    private async Task ReloadAfterSaveAsync()
    {
        try
        {
            if (IsV2)
            {
                _gym = await _security.GetMyGymAsync();
                // The gym is captured before the contact request so Fill gets a matching pair even
                // if _gym changes while awaiting.
                var gym = _gym;
                var contact = await _security.GetGymContactAsync();
                Fill(gym, contact);
            }
            else
            {
                _gym = await _security.GetLegacyGymAsync(LegacyGymId!.Value);
                Fill(_gym, null);
            }
            // The gym name lives on the session user (it drives the shell hero), so a
            // rename must refresh it.
            await SessionRefresh.RefreshUserAsync(_api, _session);
        }
        catch (Exception) { /* the save itself succeeded; a stale reload is not worth a banner */ }
    }

    private void ApplyFieldErrors(ApiException ex)
    {
        // Accept both the plain `address` rule and the `address.<lang>` rule.
        string? FirstError(params string[] keys) => keys.Select(k => ex.FieldErrors.TryGetValue(k, out var m) ? m.FirstOrDefault() : null)
            .FirstOrDefault(m => m is not null);
        NameError = FirstError("name");
        CityError = FirstError("city_id");
        LatError = FirstError("lat");
        LongError = FirstError("long");
        PhoneError = FirstError("phone");
        // All three address keys map to one shared error, because the form shows a single address
        // section.
        AddressError = FirstError("address", "address.ar", "address.en");
        LogoError = FirstError("logo");
        // Keep the server's own wording when nothing was field-bound, which would otherwise
        // produce a save button that does nothing and no explanation.
        if (new[] { NameError, CityError, LatError, LongError, PhoneError, AddressError, LogoError }.All(e => e is null))
            ShowNotice(NoticeKind.Error, ex.FirstMessage ?? ApiErrors.Describe(ex, Loc));
    }

    private void ClearErrors() => NameError = CityError = LatError = LongError = PhoneError =
        AddressError = LogoError = null;

    private void BuildCityOptions() => CityOptions = _cities.Where(c => c.Id > 0)
        .Select(c => new OptionItem(c.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), c.Name ?? $"#{c.Id}"))
        .ToList();

    private void BuildGenderOptions() => GenderOptions = GymProfileMath.Genders
        .Select(g => new OptionItem(g, Loc[$"GymProfile_Gender_{g}"])).ToList();

    private string? _contactPhone;

    protected override void OnLanguageChanged()
    {
        BuildGenderOptions();
        RaiseCard();
        // Validation reruns only when errors are already showing, so their text switches to the
        // new language without flagging a form the user has not submitted.
        if (NameError is not null || LatError is not null || LongError is not null || PhoneError is not null)
            Validate();
    }
}
