/*
 * Backs the form that creates a new player or edits an existing one, with gender, city and card
 * pickers. The constructor seeds every field from PlayerForm, and the view then calls
 * LoadLookupsAsync to fill the city list and, only when creating, the card list. SaveAsync builds
 * Values, gets error keys from PlayerForm.Validate and shows them, and calls one of three API
 * methods only when there are no errors. Field errors are kept as Loc keys and the server error as
 * a function, so OnLanguageChanged can render every text again in the new language.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Members;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Members;

/// <summary>
/// Создание и редактирование игрока.
/// Справочники — города и карты.
/// При редактировании карта в форме не выбирается.
/// </summary>
public sealed partial class PlayerFormViewModel : ViewModelBase
{
    private readonly IMembersApi _api;
    /// <summary>
    /// The clock gives today's date for validation, the default start time, and the time passed to
    /// StartDateText.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly Member? _existing;

    // Ошибки полей — ключи Loc.
    private Dictionary<string, string> _errorKeys = [];
    // Что в ошибке сервера — перевод из ApiException, а не ключ:
    // перевести надо, когда он показался и когда язык меняется на лету.
    private Func<string>? _serverError;

    // Карты грузятся в конце LoadLookupsAsync; при раннем VM.Cards пустой.
    private IReadOnlyList<Card> _cards = [];

    /// <summary>
    /// Whether existing is null decides the mode for the whole object: the form edits it when set
    /// and creates a player when null. defaultCityId only matters when creating.
    /// </summary>
    public PlayerFormViewModel(
        IMembersApi api,
        ILocalizer loc,
        TimeProvider clock,
        int? defaultCityId,
        Member? existing) : base(loc)
    {
        _api = api;
        _clock = clock;
        _existing = existing;

        var start = existing is not null
            ? PlayerForm.FromPlayer(existing)
            : PlayerForm.Empty(defaultCityId, clock.GetLocalNow().DateTime);

        _name = start.Name;
        _phone = start.Phone;
        _gender = start.Gender;
        _cityId = start.CityId;
        _birthday = start.Birthday;
        _cardNumber = start.CardNumber;
        _notes = start.Notes;
        _withSubscription = start.WithSubscription;
        _startDate = start.StartDate?.Date;
        // With no start date the time box still shows the current local time, for example "14:05",
        // while StartDate stays null.
        _startTime = (start.StartDate ?? clock.GetLocalNow().DateTime).ToString("HH:mm", CultureInfo.InvariantCulture);

        // Labels start empty and Translate fills them by index, so the order here must stay Male,
        // then Female.
        Genders = [new PickItem("Male", ""), new PickItem("Female", "")];
        Translate();
    }

    public bool IsEditing => _existing is not null;

    public bool IsCreating => !IsEditing;

    public string Title => IsEditing ? Loc["Players_EditTitle"] : Loc["Players_Add"];

    /// <summary>После записи; bool — редактирование.</summary>
    public Action<bool>? Saved { get; init; }

    public Action? Cancelled { get; init; }

    public IReadOnlyList<PickItem> Genders { get; }

    public PickItem? SelectedGender
    {
        // This is derived from Gender on every read, so it gives null when Gender is "" or matches
        // neither value.
        get => Genders.FirstOrDefault(g => g.Value == Gender);
        set
        {
            Gender = value?.Value ?? "";
            // Gender's own change notifies only Gender, so the picker binding needs this explicit
            // notification.
            OnPropertyChanged();
        }
    }

    public ObservableCollection<LookupItem> Cities { get; } = [];

    public LookupItem? SelectedCity
    {
        // This is null until the cities load or when CityId is not in the list. LoadLookupsAsync
        // raises the notification again after filling so the picker catches up.
        get => Cities.FirstOrDefault(c => c.Id == CityId);
        set
        {
            CityId = value?.Id;
            OnPropertyChanged();
        }
    }

    public ObservableCollection<LookupItem> Cards { get; } = [];

    public LookupItem? SelectedCard
    {
        // When editing, Cards stays empty, so this is always null.
        get => Cards.FirstOrDefault(c => c.Id == CardId);
        set
        {
            CardId = value?.Id;
            OnPropertyChanged();
        }
    }

    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _name;
    [ObservableProperty] private string _phone;
    [ObservableProperty] private string _gender;
    [ObservableProperty] private int? _cityId;
    [ObservableProperty] private DateTime? _birthday;
    [ObservableProperty] private string _cardNumber;
    [ObservableProperty] private string _notes;
    [ObservableProperty] private bool _withSubscription;
    [ObservableProperty] private int? _cardId;
    [ObservableProperty] private DateTime? _startDate;
    [ObservableProperty] private string _startTime;

    // Ошибка поля показывается под ним; текст уже переведён по ключу из Loc.
    [ObservableProperty] private string? _nameError;
    [ObservableProperty] private string? _phoneError;
    [ObservableProperty] private string? _passwordError;
    [ObservableProperty] private string? _genderError;
    [ObservableProperty] private string? _cityError;
    [ObservableProperty] private string? _birthdayError;
    [ObservableProperty] private string? _cardError;
    [ObservableProperty] private string? _startError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasServerError))]
    private string? _serverErrorText;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isSaving;

    [ObservableProperty] private bool _lookupsFailed;

    public bool HasServerError => !string.IsNullOrEmpty(ServerErrorText);

    /// <summary>Текущее состояние формы.</summary>
    public PlayerFormValues Values => new()
    {
        Name = Name,
        Phone = Phone,
        Password = Password,
        Gender = Gender,
        CityId = CityId,
        Birthday = Birthday,
        CardNumber = CardNumber,
        Notes = Notes,
        WithSubscription = WithSubscription,
        CardId = CardId,
        StartDate = StartDate is { } d ? d.Date + ParseTime(StartTime) : null,
    };

    /// <summary>
    /// The text goes through PhoneNumber.Normalize and must then match h:mm or hh:mm and be under
    /// one day. Anything else, such as "abc", gives midnight instead of an error.
    /// </summary>
    private static TimeSpan ParseTime(string text) =>
        TimeSpan.TryParseExact(
                    PhoneNumber.Normalize(text), ["h\\:mm", "hh\\:mm"],
                    CultureInfo.InvariantCulture, out var t)
                && t < TimeSpan.FromDays(1)
            ? t
            : TimeSpan.Zero;

    /// <summary>Города и карты; сбой ставит LookupsFailed, форму не запирает.</summary>
    public async Task LoadLookupsAsync()
    {
        // A reload clears a failure flag left by an earlier attempt.
        LookupsFailed = false;

        try
        {
            // A failure here is caught separately, so the card load below still runs.
            var cities = await _api.CitiesAsync();
            Cities.Clear();
            foreach (var c in cities)
                Cities.Add(new LookupItem(c.Id, c.Name ?? $"#{c.Id}"));
            OnPropertyChanged(nameof(SelectedCity));
        }
        catch (Exception)
        {
            LookupsFailed = true;
        }

        // An existing player gets no card choice, so cards are never requested.
        if (IsEditing)
            return;

        try
        {
            var cards = await _api.CardsAsync();
            // The raw cards are kept so FillCards can rebuild the labels when the language
            // changes.
            _cards = cards;
            FillCards();
        }
        catch (Exception)
        {
            LookupsFailed = true;
        }
    }

    /// <summary>
    /// Подписи карт; число дней дописывается, если оно задано.
    /// </summary>
    private void FillCards()
    {
        Cards.Clear();
        foreach (var c in _cards)
        {
            var label = string.IsNullOrWhiteSpace(c.Name) ? $"#{c.Id}" : c.Name!;
            Cards.Add(new LookupItem(
                c.Id,
                string.IsNullOrWhiteSpace(c.Days) ? label : $"{label} · {Loc.Format("Players_D_days", c.Days!)}"));
        }

        OnPropertyChanged(nameof(SelectedCard));
    }

    private bool CanSave() => !IsSaving;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Any earlier server message is cleared before this attempt.
        SetServerError(null);
        var values = Values;

        // The validator also receives the editing flag, the player's current phone and today's
        // date.
        _errorKeys = PlayerForm.Validate(
            values, IsEditing, _existing?.Phone, DateOnly.FromDateTime(_clock.GetLocalNow().DateTime));
        ShowErrors();
        // Errors stop the save before IsSaving is set, so the command stays enabled.
        if (_errorKeys.Count > 0)
            return;

        // While this is true, CanSave is false and SaveCommand is disabled, which blocks a second
        // submit during the await.
        IsSaving = true;
        try
        {
            if (_existing is not null)
                await _api.UpdatePlayerAsync(_existing.Id, PlayerForm.UpdateBody(values));
            else if (values.WithSubscription)
                // На бэкенде и игрок, и абонемент создаются одним заходом.
                await _api.CreatePlayerWithSubscriptionAsync(
                    PlayerForm.CreateBody(values),
                    values.CardId!.Value,
                    PlayerForm.StartDateText(values.StartDate, _clock.GetLocalNow().DateTime));
            else
                await _api.CreatePlayerAsync(PlayerForm.CreateBody(values));

            // The password is cleared only after a successful call. On failure it stays in the box
            // for a retry.
            Password = "";

            Saved?.Invoke(IsEditing);
        }
        catch (Exception ex)
        {
            // A lambda is stored rather than a string, so the message is translated again on a
            // language change.
            SetServerError(() => ApiErrors.Message(ex, Loc));
        }
        finally
        {
            // Runs on both success and failure, so the save command is always re-enabled.
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();

    private void SetServerError(Func<string>? f)
    {
        _serverError = f;
        ServerErrorText = f?.Invoke();
    }

    /// <summary>
    /// A field with no key gives null, which clears its message.
    /// </summary>
    private string? ErrorFor(string field) =>
        _errorKeys.TryGetValue(field, out var key) ? Loc[key] : null;

    private void ShowErrors()
    {
        NameError = ErrorFor("name");
        PhoneError = ErrorFor("phone");
        PasswordError = ErrorFor("password");
        GenderError = ErrorFor("gender");
        CityError = ErrorFor("city");
        BirthdayError = ErrorFor("birthday");
        CardError = ErrorFor("card");
        StartError = ErrorFor("start");
    }

    private void Translate()
    {
        Genders[0].Label = Loc["Gender_Male"];
        Genders[1].Label = Loc["Gender_Female"];
    }

    /// <summary>
    /// Every language-dependent text is rebuilt here. City labels come from the server, so they are
    /// left as they are.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        Translate();
        ShowErrors();
        FillCards();
        OnPropertyChanged(nameof(Title));
        if (_serverError is not null)
            ServerErrorText = _serverError();
    }
}
