/*
 * Drives the screen for composing and sending a broadcast notification: title and message with
 * live preview and counters, an audience choice, a debounced player search, an optional schedule
 * in Baghdad wall time, and validation through NotificationRules into FieldErrors. SendAsync
 * validates, asks for confirmation, then either creates a campaign or, on a V1 backend, uses the
 * legacy send to the user's own gym. After a successful send it resets the form and raises Sent.
 * Toasts are stored as text factories, so a language change can re-resolve the text that is
 * showing.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>
/// Compose-and-send flow for broadcast notifications. Produces a well-formed
/// <see cref="CampaignInput"/> for the backend.
/// </summary>
public sealed partial class SendNotificationViewModel : ViewModelBase
{
    /// <summary>
    /// Supplies the Api, Clock, Prompts and IsV2 used throughout; ResetSchedule reads Clock, so
    /// this must be assigned before ResetSchedule runs in the constructor.
    /// </summary>
    private readonly ContentServices _svc;
    private readonly ISessionContext _session;

    /// <summary>
    /// A zero or negative delay makes typed searches run immediately instead of waiting.
    /// </summary>
    public TimeSpan SearchDelay { get; set; } = TimeSpan.FromMilliseconds(300);

    public SendNotificationViewModel(ContentServices svc, ISessionContext session, ILocalizer loc) : base(loc)
    {
        _svc = svc;
        _session = session;
        // Decided once from the current role and backend version; a later change of session does
        // not update it.
        CanChooseAudience = ContentAccess.CanUseCampaigns(session.Current?.Role, svc.IsV2);
        Errors = new FieldErrors(loc);
        // The first entry of AudienceTypes.Ordered is the default audience, so Audiences[0] throws
        // if that list is empty.
        Audiences = AudienceTypes.Ordered.Select(a => new ContentOption(a, "Notify_Audience_" + a)).ToList();
        // Assigning the backing field skips OnAudienceChanged, so the selected flag is set by hand
        // on the next line.
        _audience = Audiences[0];
        _audience.IsSelected = true;
        ResetSchedule();
        Translate();
    }

    // ---- Exposed state ------------------------------------------------------

    /// <summary>False on a V1 backend, which only has the legacy to-my-gym send.</summary>
    public bool CanChooseAudience { get; }
    public bool IsLegacyNote => !CanChooseAudience;

    public FieldErrors Errors { get; }

    /// <summary>Targets shown in the audience menu, in display order.</summary>
    public IReadOnlyList<ContentOption> Audiences { get; }

    public event EventHandler? Sent;

    // ---- Compose ------------------------------------------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AudienceHint), nameof(IsExpiring), nameof(IsPlayers))]
    private ContentOption _audience;

    /// <summary>
    /// Keeps exactly the current option flagged as selected and drops the player and days errors,
    /// which belonged to the previous audience.
    /// </summary>
    partial void OnAudienceChanged(ContentOption oldValue, ContentOption newValue)
    {
        if (oldValue != null) oldValue.IsSelected = false;
        newValue.IsSelected = true;
        Errors.Set("player_ids", null);
        Errors.Set("days", null);
    }

    public string GymName
    {
        get
        {
            var gym = _session.Current?.User.Gym?.Name;
            // A missing or blank gym name falls back to the localized generic label.
            return string.IsNullOrWhiteSpace(gym) ? Loc["Notify_YourGym"] : gym!;
        }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewTitle), nameof(TitleCounter))]
    private string _title = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewMessage), nameof(MessageCounter))]
    private string _message = "";

    /// <summary>
    /// Typing clears the title error at once; Errors is only touched when an error is actually
    /// present.
    /// </summary>
    partial void OnTitleChanged(string value)
    {
        OnPropertyChanged(nameof(PreviewTitleIsPlaceholder));
        if (Errors["title"] != null) Errors.Set("title", null);
    }

    partial void OnMessageChanged(string value)
    {
        OnPropertyChanged(nameof(PreviewMessageIsPlaceholder));
        if (Errors["message"] != null) Errors.Set("message", null);
    }

    /// <summary>
    /// Held as text so the box can contain invalid input; DaysValue parses it and ValidateDays
    /// reports problems.
    /// </summary>
    [ObservableProperty] private string _days = "7";
    [ObservableProperty] private string _playerSearch = "";

    public ObservableCollection<PlayerOption> PlayerResults { get; } = [];
    public ObservableCollection<PlayerOption> SelectedPlayers { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NoPlayersFound))]
    private bool _isSearchingPlayers;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NoPlayersFound))]
    private bool _hasSearched;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SubmitText))]
    private bool _schedule;

    [ObservableProperty] private DateTime? _scheduledDate;
    [ObservableProperty] private string _scheduledTime = "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _isSending;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasToast))]
    private string? _toastText;
    [ObservableProperty] private bool _toastIsError;

    /// <summary>
    /// A new source is created for every search and the previous one is cancelled, so only the
    /// newest search can publish results.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Kept so OnLanguageChanged can rebuild the toast text in the new language.
    /// </summary>
    private Func<string>? _toastFactory;

    // ---- Derived UI state ---------------------------------------------------

    public bool NoPlayersFound => HasSearched && !IsSearchingPlayers && PlayerResults.Count == 0;

    /// <summary>X:Bind has no DateTime.Today, so expose the earliest pickable date (Baghdad).</summary>
    public DateTime MinScheduleDate => NotificationRules.BaghdadNow(_svc.Clock).Date;

    public bool HasToast => !string.IsNullOrEmpty(ToastText);

    /// <summary>
    /// Both flags stay false on a V1 backend, whatever option is selected.
    /// </summary>
    public bool IsExpiring => CanChooseAudience && Audience.Value == "expiring";
    public bool IsPlayers => CanChooseAudience && Audience.Value == "players";

    public string AudienceHint => Loc["Notify_AudienceHint_" + Audience.Value];
    public string LegacyNote => Loc.Format("Notify_AudienceGym", GymName);

    /// <summary>
    /// Counts trimmed length, so a title of "  Hi " shows 2 against TitleMax.
    /// </summary>
    public string TitleCounter => Counter(Title.Trim().Length, NotificationRules.TitleMax);
    public string MessageCounter => Counter(Message.Trim().Length, NotificationRules.MessageMax);

    public string PreviewHeader => "ElmeRo · " + GymName;
    public string PreviewTitle => string.IsNullOrWhiteSpace(Title) ? Loc["Notify_PreviewTitlePlaceholder"] : Title.Trim();
    public string PreviewMessage => string.IsNullOrWhiteSpace(Message) ? Loc["Notify_PreviewMessagePlaceholder"] : Message.Trim();
    public bool PreviewTitleIsPlaceholder => string.IsNullOrWhiteSpace(Title);
    public bool PreviewMessageIsPlaceholder => string.IsNullOrWhiteSpace(Message);

    public string SubmitText => Loc[CanChooseAudience && Schedule ? "Notify_ScheduleSend" : "Notify_Send"];

    /// <summary>
    /// Invariant culture keeps the digits ASCII; n = 12 yields "12/" followed by the max.
    /// </summary>
    private static string Counter(int n, int max)
        => string.Create(CultureInfo.InvariantCulture, $"{n}/{max}");

    // ---- Audience / players -------------------------------------------------

    [RelayCommand]
    private void SelectAudience(ContentOption? option)
    {
        // Ignored on V1, where the audience is fixed.
        if (option is null || !CanChooseAudience) return;
        Audience = option;
    }

    /// <summary>
    /// Debounce: every keystroke cancels the previous timer, so only the last one
    /// fires. The token is captured so a stale flight can never overwrite newer results.
    /// </summary>
    private async Task DebouncedSearchAsync(string text, CancellationToken ct)
    {
        // Cancellation during the delay or the search is swallowed; other failures are handled
        // inside SearchPlayersCoreAsync.
        try
        {
            if (SearchDelay > TimeSpan.Zero)
                await Task.Delay(SearchDelay, ct);
            await SearchPlayersCoreAsync(text, ct);
        }
        catch (OperationCanceledException) { }
    }

    [RelayCommand]
    public Task SearchPlayersAsync()
    {
        // The explicit search skips the delay but still cancels any pending debounced search and
        // takes a fresh token, so a later keystroke can supersede it.
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        return SearchPlayersCoreAsync(PlayerSearch, _searchCts.Token);
    }

    private async Task SearchPlayersCoreAsync(string text, CancellationToken ct)
    {
        // Returns without touching the busy flag unless the audience is players.
        if (!IsPlayers) return;
        IsSearchingPlayers = true;
        try
        {
            var results = await _svc.Api.SearchPlayersAsync(text, ct);
            // The token is checked after the await because a cancelled request may still return
            // results.
            if (ct.IsCancellationRequested) return;     // superseded while in flight

            PlayerResults.Clear();
            // The backend keeps returning selected users, so filter them out locally
            // — otherwise adding one player visibly does nothing.
            foreach (var p in results.Take(20).Where(p => SelectedPlayers.All(s => s.Id != p.Id)))
                PlayerResults.Add(p);
            // Set only after a completed search that was not cancelled, so the empty state never
            // shows before a real result.
            HasSearched = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // On failure the list is emptied and an error toast is shown; HasSearched keeps its
            // previous value.
            PlayerResults.Clear();
            ShowToast(() => ContentErrors.Describe(ex, Loc), isError: true);
        }
        finally
        {
            // A cancelled search leaves the busy flag to the search that replaced it, which avoids
            // a flicker to false between them.
            if (!ct.IsCancellationRequested) IsSearchingPlayers = false;
            OnPropertyChanged(nameof(NoPlayersFound));
        }
    }

    partial void OnPlayerSearchChanged(string value)
    {
        // Every keystroke restarts the debounce; the task is not awaited because
        // DebouncedSearchAsync handles its own cancellation.
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        _ = DebouncedSearchAsync(value, _searchCts.Token);
    }

    /// <summary>Identity is the id, never the object reference — the search can rebuild it.</summary>
    [RelayCommand]
    private void AddPlayer(PlayerOption? p)
    {
        // A player whose id is already selected is ignored, so duplicates cannot be added.
        if (p is null || SelectedPlayers.Any(s => s.Id == p.Id)) return;
        SelectedPlayers.Add(p);
        // The player leaves the visible results so it cannot be picked twice.
        PlayerResults.Remove(p);
        Errors.Set("player_ids", null);
        OnPropertyChanged(nameof(NoPlayersFound));
    }

    [RelayCommand]
    private void RemovePlayer(PlayerOption? p)
    {
        if (p is null) return;
        // Matches by id because the row passed in may be a different instance from the one stored.
        var match = SelectedPlayers.FirstOrDefault(s => s.Id == p.Id);
        if (match is not null) SelectedPlayers.Remove(match);
    }

    // ---- Schedule -----------------------------------------------------------

    /// <summary>
    /// Local Asia/Baghdad wall time, or null when unset/invalid. Only a real
    /// 0-1439 minute value is accepted, so a non-null result is always parseable.
    /// </summary>
    public DateTime? ScheduledAt
    {
        get
        {
            // A missing date or an unparseable time gives null, which ValidateSchedule receives
            // when scheduling is on.
            if (ScheduledDate is not { } date) return null;
            // Accepts "9:05" or "09:05" after digits are normalized to ASCII and the text is
            // trimmed; with a chosen date, "9:05" gives that day at 09:05.
            if (!TimeSpan.TryParseExact(ContentText.ToAsciiDigits(ScheduledTime).Trim(), ["h\\:mm", "hh\\:mm"],
                    CultureInfo.InvariantCulture, out var span) || span >= TimeSpan.FromDays(1))
                return null;
            return date.Date + span;
        }
    }

    // ---- Validation ---------------------------------------------------------

    /// <summary>Sets every field error and reports whether the form is sendable.</summary>
    public bool Validate()
    {
        // Cleared first so that errors from a previous audience or schedule state cannot survive.
        Errors.Clear();

        Errors.Set("title", NotificationRules.ValidateTitle(Title), NotificationRules.TitleMax);
        Errors.Set("message", NotificationRules.ValidateMessage(Message), NotificationRules.MessageMax);

        // On V1 only title and message are checked.
        if (CanChooseAudience)
        {
            // Audience-specific rules only exist on V2; the legacy note has neither.
            if (Audience.Value == "players")
                Errors.Set("player_ids", NotificationRules.ValidatePlayers(SelectedPlayers.Count), NotificationRules.MaxPlayers);
            if (Audience.Value == "expiring")
                Errors.Set("days", NotificationRules.ValidateDays(Days), NotificationRules.ExpiringDaysMax);
            // The schedule is checked only when it is toggled on, against the service clock.
            if (Schedule)
                Errors.Set("scheduled_at", NotificationRules.ValidateSchedule(ScheduledAt, _svc.Clock));
        }

        return !Errors.Any;
    }

    /// <summary>
    /// NumberStyles.None rejects signs and separators: "14" gives 14, while "-3" or an empty box
    /// gives ExpiringDaysDefault.
    /// </summary>
    private int DaysValue => int.TryParse(ContentText.ToAsciiDigits(Days).Trim(), NumberStyles.None,
        CultureInfo.InvariantCulture, out var d) ? d : NotificationRules.ExpiringDaysDefault;

    // ---- Payload & summaries ------------------------------------------------

    /// <summary>Plain-language read-back of the audience for the confirm dialog.</summary>
    public string AudienceSummary => CanChooseAudience
        ? CampaignText.Summary(Loc, NotificationRules.ToAudience(Audience.Value,
            SelectedPlayers.Select(p => p.Id), DaysValue))
        : Loc.Format("Notify_Summary_gym", GymName);

    /// <summary>"Now" or the scheduled wall time, shown back in the confirm dialog.</summary>
    public string WhenText => CanChooseAudience && Schedule && ScheduledAt is { } d
        ? Loc.Format("Notify_At", d.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
        : Loc["Notify_Now"];

    /// <summary>
    /// The payload sent to the server. Scheduling only applies to a chosen
    /// audience — the legacy send has no campaign behind it to schedule.
    /// </summary>
    public CampaignInput ToCampaign()
        => NotificationRules.ToCampaign(
            Title, Message,
            NotificationRules.ToAudience(Audience.Value, SelectedPlayers.Select(p => p.Id), DaysValue),
            Schedule ? ScheduledAt : null);

    // ---- Send ---------------------------------------------------------------

    private bool CanSend() => !IsSending;

    /// <summary>
    /// IsSending drives CanExecute, so the command is disabled during the network call.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        // A new attempt starts without a toast; validation failures show up as field errors.
        ShowToast(null);                      // clear last result; the form drives errors
        // Nothing is sent and no prompt appears while any field error is set.
        if (!Validate()) return;

        // Confirmation reads the audience back — the same dialog both send paths use.
        if (!await _svc.Prompts.ConfirmAsync(
                Loc["Content_Confirm"],
                Loc.Format("Notify_ConfirmSend", Title.Trim(), AudienceSummary, WhenText),
                SubmitText, Loc["Content_Cancel"]))
            return;

        IsSending = true;
        try
        {
            // The campaign path uses ToCampaign; a status of "scheduled" gets its own toast, and
            // any other status reports the recipient count.
            if (CanChooseAudience)
            {
                var c = await _svc.Api.CreateCampaignAsync(ToCampaign());
                if (c.Status == "scheduled")
                    ShowToast(() => Loc["Notify_ResultScheduled"]);
                else
                {
                    // A missing recipient count is shown as 0, and the number is captured so a
                    // language replay shows the same count.
                    var n = c.RecipientsCount ?? 0;
                    ShowToast(() => Loc.Format("Notify_ResultSentTo", n));
                }
            }
            else
            {
                // The legacy path sends only the trimmed title and message; the audience and
                // schedule are ignored.
                await _svc.Api.SendToMyGymAsync(Title.Trim(), Message.Trim());
                ShowToast(() => Loc["Content_DoneSend"]);
            }

            // Reset runs before Sent so listeners see a blank form, and the success toast survives
            // because Reset leaves it alone.
            Reset();
            Sent?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // On failure the form keeps its contents so the user can retry.
            ShowToast(() => ContentErrors.Describe(ex, Loc), isError: true);
        }
        finally
        {
            IsSending = false;
        }
    }

    [RelayCommand]
    private void DismissToast() => ShowToast(null);

    /// <summary>
    /// Audience is set through the property so OnAudienceChanged fixes the selection flags, and
    /// clearing PlayerSearch cancels any pending search and queues a debounced one. That search
    /// returns early unless the audience is players.
    /// </summary>
    private void Reset()
    {
        Title = "";
        Message = "";
        Audience = Audiences[0];
        Days = "7";
        SelectedPlayers.Clear();
        PlayerResults.Clear();
        PlayerSearch = "";
        HasSearched = false;
        Schedule = false;
        ResetSchedule();
        // Runs last because the setters above clear only some errors.
        Errors.Clear();
    }

    /// <summary>
    /// Defaults to the top of the hour after the current one, in Baghdad wall time.
    /// </summary>
    private void ResetSchedule()
    {
        // At 14:37 Baghdad time this gives 15:00 the same day; at 23:20 it gives 00:00 the next
        // day.
        var when = NotificationRules.BaghdadNow(_svc.Clock).AddHours(1);
        ScheduledDate = when.Date;
        ScheduledTime = when.ToString("HH:00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A null factory clears the toast; otherwise the text is built now and the factory is kept for
    /// OnLanguageChanged.
    /// </summary>
    private void ShowToast(Func<string>? f, bool isError = false)
    {
        _toastFactory = f;
        ToastIsError = isError;
        ToastText = f?.Invoke();
    }

    // ---- Localization -------------------------------------------------------

    private void Translate()
    {
        // Labels are re-read from their keys each time, which keeps them in the current language.
        foreach (var a in Audiences)
            a.Label = Loc[a.LabelKey];
    }

    /// <summary>
    /// Rebuilds labels, field errors and the toast, then raises change notifications for the
    /// properties whose text comes from Loc.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        Translate();
        Errors.Refresh();
        // Toast text is resolved at set time; replay it so it follows the language.
        ToastText = _toastFactory?.Invoke();
        foreach (var p in new[] { nameof(AudienceHint), nameof(LegacyNote), nameof(PreviewHeader),
                                  nameof(PreviewTitle), nameof(PreviewMessage), nameof(SubmitText), nameof(GymName) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Cancels any pending search so a delayed search does not run after disposal.
    /// </summary>
    public override void Dispose()
    {
        _searchCts?.Cancel();
        base.Dispose();
    }
}
