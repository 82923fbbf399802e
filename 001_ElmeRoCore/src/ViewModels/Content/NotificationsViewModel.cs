using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>
/// The Notifications page: a tab switcher over the send form and the history log.
/// The two forms are siblings, each owning its own state, and the page switches
/// between them instead of holding both on screen — so the history is only ever
/// loaded when its tab is opened.
/// </summary>
public sealed partial class NotificationsViewModel : ViewModelBase
{
    public NotificationsViewModel(
        ContentServices svc, ISessionContext session, ILocalizer loc) : base(loc)
    {
        // The role is read only here, so a role change needs a new view model to take effect.
        ShowHistory = ContentAccess.CanUseCampaigns(session.Current?.Role, svc.IsV2);

        Send = new SendNotificationViewModel(svc, session, loc);
        // History is created only when the tab may be shown, which keeps the null check in
        // OnIsHistoryTabChanged the single gate.
        History = ShowHistory ? new NotificationHistoryViewModel(svc, loc) : null;

        Send.Sent += (_, _) =>
        {
            // Only marks the history stale; the reload waits until the tab is opened.
            _historyStale = true;
        };
    }

    public SendNotificationViewModel Send { get; }

    /// <summary>Null when the account may not use campaigns.</summary>
    public NotificationHistoryViewModel? History { get; }

    public bool ShowHistory { get; }

    public string Subtitle => Loc["Notify_Subtitle"];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSendTab))]
    private bool _isHistoryTab;

    public bool IsSendTab => !IsHistoryTab;

    public override void Dispose()
    {
        Send.Dispose();
        History?.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// A send invalidates the cached history but doesn't reload it — a closed
    /// tab shouldn't cost a request. The next open picks the fresh list up.
    /// </summary>
    private bool _historyStale = true;

    partial void OnIsHistoryTabChanged(bool value)
    {
        if (value && History is not null && _historyStale)
        {
            // Cleared before the load starts so a repeated tab switch during loading doesn't start
            // a second request.
            _historyStale = false;
            // Not awaited; the history view model handles its own loading state and errors.
            History.LoadAsync();
        }
    }

    [RelayCommand]
    private void ShowSendTab() => IsHistoryTab = false;

    [RelayCommand]
    private void ShowHistoryTab()
    {
        // Without campaign access the history tab can't be opened, so the page stays on the send
        // tab.
        if (ShowHistory)
        {
            IsHistoryTab = true;
        }
    }

    protected override void OnLanguageChanged() => OnPropertyChanged(nameof(Subtitle));
}
