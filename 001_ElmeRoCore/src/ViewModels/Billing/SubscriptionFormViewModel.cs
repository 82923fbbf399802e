/*
 * View model for a form that creates, renews or edits a player's subscription, against either the
 * v2 billing API or the legacy one. The constructor builds the start-mode choices, seeds the flags
 * from the optional target and computes a first preview. LoadAsync then fills the card list and,
 * in create mode, the player picker. Changes to the card, price, discount or pay-now part re-run
 * RefreshPreview. SaveAsync validates, gathers the inputs through Values, and sends them to one
 * API call chosen by IsV2 and Mode, then reports a message through the saved callback and closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Billing;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Billing;

/// <summary>
/// تبویب «اشتراک» (هر دو نسخه):
///   اگر سازنده بازیکنِ از پیش انتخاب‌شده داشته باشد، بازیکن ثابت می‌ماند.
/// </summary>
public sealed partial class SubscriptionFormViewModel : ObservableObject, IDisposable
{
    private readonly IBillingApi _api;
    private readonly ILocalizer _loc;
    /// <summary>
    /// Used twice: to pick the renew start mode in the constructor and by the v2 renew payload
    /// builder.
    /// </summary>
    private readonly DateOnly _today;
    private readonly SubscriptionTarget? _target;
    /// <summary>
    /// Receives the localized success message; _close runs only after a successful save or on
    /// cancel.
    /// </summary>
    private readonly Action<string> _onSaved;
    private readonly Action _close;

    public SubscriptionFormViewModel(
        IBillingApi api, ILocalizer loc, bool isV2, DateOnly today,
        SubscriptionFormMode mode, SubscriptionTarget? target,
        Action<string> onSaved, Action close,
        TimeSpan? searchDelay = null)
    {
        _api = api;
        _loc = loc;
        _today = today;
        _target = target;
        _onSaved = onSaved;
        _close = close;

        IsV2 = isV2;
        Mode = mode;
        Player = new PlayerPickerViewModel(api, isV2, searchDelay);
        PayNow = new PayNowViewModel(loc, true);
        // Edits in the pay-now part can change the invoice preview, so they trigger the same
        // refresh as card, price and discount changes.
        PayNow.Changed += (_, _) => RefreshPreview();

        // Edit gets no start modes, so ShowStartMode is false there. Create and Renew get Today
        // and Date, and Last is added in every case except v2 create; for example v1 create offers
        // all three while v2 create offers two.
        var modes = new List<StartMode>();
        if (mode != SubscriptionFormMode.Edit)
        {
            modes.Add(StartMode.Today);
            modes.Add(StartMode.Date);
            if (!isV2 || mode != SubscriptionFormMode.Create)
                modes.Add(StartMode.Last);
        }
        // Each choice's key is the enum name, and its label key is built from the lowercase name,
        // e.g. Last gives "Subs_StartMode_last". Picking a choice parses the key back into
        // StartMode.
        StartModes = new ObservableCollection<ChoiceViewModel>(modes.Select(raw => new ChoiceViewModel(
            raw.ToString(),
            loc[$"Subs_StartMode_{raw.ToString().ToLowerInvariant()}"],
            c => StartMode = Enum.Parse<StartMode>(c.Key),
            null)));

        // Without a target, IsActive keeps its default of true and the SMS and WhatsApp flags stay
        // false.
        if (target is not null)
        {
            // تمدید همیشه فعّال می‌خواهد؛ حتّی اگر همین حالا هم فعّال باشد.
            _isActive = mode == SubscriptionFormMode.Renew || target.IsActive;
            _isSms = target.IsSms;
            _isWhatsapp = target.IsWhatsapp;
        }

        // Writing the backing field skips change notification, which is fine before any view is
        // bound. Renew derives its mode from the target's end date and today; every other mode
        // starts at Today.
        _startMode = mode == SubscriptionFormMode.Renew
            ? SubscriptionRules.RenewStartMode(target?.EndDate, today)
            : StartMode.Today;
        // In Edit the list is empty, so no choice is marked even though the mode is Today.
        foreach (var c in StartModes)
            c.IsSelected = c.Key == _startMode.ToString();

        RefreshPreview();
    }

    public ObservableCollection<PickerOption> Cards { get; } = new();

    public bool IsV2 { get; }
    public SubscriptionFormMode Mode { get; }
    /// <summary>
    /// Any mode other than Create or Renew falls back to the edit title.
    /// </summary>
    public string Title => _loc[Mode switch
    {
        SubscriptionFormMode.Create => "Subs_Add",
        SubscriptionFormMode.Renew => "Subs_RenewTitle",
        _ => "Subs_Edit"
    }];

    public bool IsCreate => Mode == SubscriptionFormMode.Create;
    public string? FixedPlayerName => _target?.PlayerName;

    public PlayerPickerViewModel Player { get; }
    public ObservableCollection<ChoiceViewModel> StartModes { get; }
    public bool ShowStartMode => StartModes.Count > 0;

    /// <summary>v2 در ویرایش کارت را نشان نمی‌دهد.</summary>
    public bool ShowCard => !IsV2 || Mode != SubscriptionFormMode.Edit;
    /// <summary>
    /// The billing part, meaning the preview and pay-now checks, exists only for v2 create and
    /// renew. RefreshPreview and Validate both check this flag.
    /// </summary>
    public bool ShowBilling => IsV2 && Mode != SubscriptionFormMode.Edit;
    public bool ShowV2EditHint => IsV2 && Mode == SubscriptionFormMode.Edit;

    public PayNowViewModel PayNow { get; }

    /// <summary>
    /// These three properties are computed from the start mode, so a mode change must raise their
    /// notifications as well.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowDate), nameof(StartHint), nameof(ShowActive))]
    private StartMode _startMode;

    public bool ShowDate => StartMode == StartMode.Date;

    public string StartHint => _loc[$"Subs_StartHint_{StartMode.ToString().ToLowerInvariant()}"];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowActivateHint))]
    private bool _isActive = true;

    [ObservableProperty] private bool _isSms;
    [ObservableProperty] private bool _isWhatsapp;

    /// <summary>«فعّال» فقط در v1 دیده می‌شود: در ویرایش، یا در ساخت با شروعِ امروز.</summary>
    public bool ShowActive => !IsV2 && (Mode == SubscriptionFormMode.Edit
        || (Mode == SubscriptionFormMode.Create && StartMode == StartMode.Today));

    /// <summary>فقط در v1 و در ویرایش: وقتی اشتراکِ غیرفعّال دوباره فعّال می‌شود.</summary>
    public bool ShowActivateHint => !IsV2 && Mode == SubscriptionFormMode.Edit && IsActive
        && _target is { IsActive: false };

    /// <summary>
    /// Shows an empty placeholder when no card is chosen or the card has no price.
    /// </summary>
    public string PricePlaceholder => Card?.Price is { } p ? BillingMath.Money(p, _loc) : "";

    [ObservableProperty]
    private PickerOption? _card;

    [ObservableProperty] private DateTime? _fromDate;

    [ObservableProperty] private string _price = "";
    [ObservableProperty] private string _discount = "";

    /// <summary>
    /// Has no change notification of its own; RefreshPreview and Validate read its current value
    /// each time they run.
    /// </summary>
    public long Total => BillingMath.BilledTotal(Card?.Price, Price, Discount);

    /// <summary>هر دگرگونی که می‌تواند رقم نهایی را عوض کند.</summary>
    partial void OnCardChanged(PickerOption? value)
    {
        // The placeholder depends on the card's price, so it is raised here by hand.
        OnPropertyChanged(nameof(PricePlaceholder));
        RefreshPreview();
    }
    partial void OnPriceChanged(string value) => RefreshPreview();
    partial void OnDiscountChanged(string value) => RefreshPreview();

    private void RefreshPreview()
    {
        if (!ShowBilling)
            return;
        // A blank price falls back to the card's price rounded to a whole number, and an
        // unparsable price counts as zero. For example, a card price of 1500.5 gives 1500 under
        // Math.Round's default to-even rounding.
        long amount = string.IsNullOrWhiteSpace(Price)
            ? (long)Math.Round(Card?.Price ?? 0m)
            : BillingMath.ParseAmount(Price) ?? 0;
        // Clamps the discount so the preview never exceeds the amount: an amount of 1000 with
        // discount "1200" previews a discount of 1000. An unparsable discount counts as 0.
        var discount = Math.Min(BillingMath.ParseAmount(Discount) ?? 0, amount);
        Preview = InvoicePreview.Build(_loc, amount, discount, Total, PayNow.Value);
    }

    [ObservableProperty] private InvoicePreview? _preview;

    [ObservableProperty] private string? _playerError;
    [ObservableProperty] private string? _cardError;
    [ObservableProperty] private string? _dateError;
    [ObservableProperty] private string? _startModeError;
    [ObservableProperty] private string? _priceError;
    [ObservableProperty] private string? _discountError;
    [ObservableProperty] private string? _formError;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isBusy;

    [ObservableProperty] private bool _isLoadingCards;

    // ---------------------------------------------------------------
    // داده‌های فرم
    // ---------------------------------------------------------------

    public async Task LoadAsync()
    {
        // Reset in finally, so the loading flag clears even when the call throws.
        IsLoadingCards = true;
        try
        {
            var cards = await _api.GetCardOptionsAsync(IsV2);
            // Clearing first keeps a repeated load from duplicating cards.
            Cards.Clear();
            foreach (var c in cards)
                Cards.Add(PickerOption.Card(c, _loc));

            // Preselects the target's card. If that id is not in the list, Card becomes null.
            // Setting Card also refreshes the preview.
            if (_target?.CardId is { } id)
                Card = Cards.FirstOrDefault(c => c.Id == id);
        }
        catch (Exception ex)
        {
            // Load errors land in FormError; the player loading below still runs because it sits
            // outside the try.
            FormError = BillingMath.ErrorMessage(ex, _loc);
        }
        finally
        {
            IsLoadingCards = false;
        }

        // Only create mode needs the picker; other modes use the target's fixed player.
        if (IsCreate)
            await Player.EnsureLoadedAsync();
    }

    /// <summary>همهٔ ورودی‌های فرم به یک مقدار یک‌دست.</summary>
    public SubscriptionValues Values() => new(
        PlayerId: IsCreate ? Player.Selected?.Id : _target?.PlayerId,
        CardId: Card?.Id ?? _target?.CardId,
        IsActive: IsActive,
        IsSms: IsSms,
        IsWhatsapp: IsWhatsapp,
        StartMode: StartMode,
        FromDate: FromDate is { } d ? DateOnly.FromDateTime(d) : null,
        Price: Price,
        Discount: Discount,
        PayNow: PayNow.Value);

    /// <summary>
    /// Clears every error and then sets only the failing ones. Returns true only when the player,
    /// card and date checks pass, plus the price, discount and pay-now checks when billing is
    /// shown.
    /// </summary>
    public bool Validate()
    {
        PlayerError = CardError = DateError = StartModeError = PriceError = DiscountError = FormError = null;
        // PayNow.Validate sets these errors, so they must be cleared along with the form's own.
        PayNow.ReferenceError = PayNow.AmountError = null;

        if (IsCreate && Player.Selected is null)
            PlayerError = _loc["Subs_Error_PlayerRequired"];

        if (ShowCard && Card is null)
            CardError = _loc["Subs_Error_CardRequired"];

        if (ShowDate && FromDate is null)
            DateError = _loc["Subs_Error_DateRequired"];

        bool ok = PlayerError is null && CardError is null && DateError is null;

        if (ShowBilling)
        {
            if (!string.IsNullOrWhiteSpace(Price) && BillingMath.ParseAmount(Price) is null)
                PriceError = _loc["Billing_Error_AmountInvalid"];

            // Uses the same amount rule as RefreshPreview. For example, a blank price with an 800
            // card and discount "900" gives DiscountTooBig.
            long amount = string.IsNullOrWhiteSpace(Price)
                ? (long)Math.Round(Card?.Price ?? 0m)
                : BillingMath.ParseAmount(Price) ?? 0;

            if (!string.IsNullOrWhiteSpace(Discount))
            {
                if (BillingMath.ParseAmount(Discount) is not { } d)
                    DiscountError = _loc["Billing_Error_AmountInvalid"];
                else if (d > amount)
                    DiscountError = _loc["Billing_Error_DiscountTooBig"];
            }

            // The non-short-circuit & makes PayNow.Validate always run and show its errors, even
            // when earlier checks already failed.
            ok = (ok && PriceError is null && DiscountError is null) & PayNow.Validate(Total);
        }
        return ok;
    }

    /// <summary>
    /// IsBusy notifies SaveCommand, so the command is disabled while a save is running and a second
    /// submit is blocked.
    /// </summary>
    private bool CanSave() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Validation runs before IsBusy is set, so a failed check never disables the command.
        if (!Validate())
            return;
        IsBusy = true;
        try
        {
            var values = Values();
            if (IsV2)
            {
                if (Mode == SubscriptionFormMode.Edit)
                {
                    // Edit and renew assume a target was supplied; the null-forgiving operator
                    // relies on that.
                    await _api.UpdateSubscriptionV2Async(
                        _target!.Id, SubscriptionRules.BuildUpdateV2(values));
                    _onSaved(_loc["Common_Done_Update"]);
                }
                else
                {
                    var result = Mode == SubscriptionFormMode.Create
                        ? await _api.CreateSubscriptionV2Async(
                            SubscriptionRules.BuildCreateV2(values, Card?.Price))
                        : await _api.RenewSubscriptionV2Async(
                            _target!.Id, SubscriptionRules.BuildRenewV2(values, Card?.Price, _today));
                    // The message names the invoice number when the server returns one, otherwise
                    // it falls back to the generic created text.
                    var number = result.Invoice?.Number;
                    _onSaved(!string.IsNullOrEmpty(number)
                        ? _loc.Format("Subs_SavedWithInvoice", number)
                        : _loc["Common_Done_Create"]);
                }
            }
            else if (Mode == SubscriptionFormMode.Edit)
            {
                // Starts from the target's legacy data, or from a new object that carries only the
                // target's active flag.
                await _api.UpdateSubscriptionLegacyAsync(
                    _target!.Id,
                    SubscriptionRules.BuildLegacyUpdate(
                        _target.Legacy ?? new() { IsActive = _target.IsActive }, values));
                _onSaved(_loc["Common_Done_Update"]);
            }
            else
            {
                // In v1, a Last start needs an earlier subscription, so the server is asked first.
                // When none exists, StartModeError is set and the form stays open; finally still
                // clears IsBusy.
                if (values.StartMode == StartMode.Last
                    && values.PlayerId is { } pid
                    && !await _api.HasPreviousSubscriptionAsync(pid))
                {
                    // پیشینه ندارد: شروع از آخرین اشتراک ممکن نیست.
                    StartModeError = _loc["Subs_Error_NoPrevious"];
                    return;
                }
                var (action, payload) = SubscriptionRules.BuildLegacyCreate(values);
                await _api.SaveSubscriptionLegacyAsync(action, payload);
                _onSaved(_loc[Mode == SubscriptionFormMode.Renew ? "Subs_Renewed" : "Common_Done_Create"]);
            }
            // Reached only on success. Any exception leaves the form open with FormError set.
            _close();
        }
        catch (Exception ex)
        {
            FormError = BillingMath.ErrorMessage(ex, _loc);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => _close();

    /// <summary>
    /// Disposes only the player picker; the PayNow handler is not detached here.
    /// </summary>
    public void Dispose() => Player.Dispose();
}
