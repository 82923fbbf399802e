/*
 * Lists notification campaigns page by page through the shared list base, fetching from the API
 * with an optional "status" filter, and offers a confirmed cancel for eligible rows. Changing the
 * filter returns to page one and reloads. A language change relabels the filter options before the
 * base handles it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>
/// The Dashboard's notification history: every campaign with its delivery status and
/// recipient count, filterable by status.
/// </summary>
public sealed partial class NotificationHistoryViewModel : ContentListViewModel<Campaign, CampaignRowViewModel>
{
    private readonly ContentServices _svc;

    [ObservableProperty] private ContentOption _statusFilter;

    public NotificationHistoryViewModel(ContentServices svc, ILocalizer loc)
        : base(loc, "notification-campaigns")
    {
        _svc = svc;
        // The empty value is the "all" option, labelled Content_All; being first, it is the
        // initial filter.
        StatusOptions = new[] { "", "scheduled", "sending", "sent", "failed", "cancelled" }
            .Select(s => new ContentOption(s, s.Length == 0 ? "Content_All" : "Notify_Status_" + s)).ToList();
        _statusFilter = StatusOptions[0];
        Translate();
    }

    public IReadOnlyList<ContentOption> StatusOptions { get; }

    /// <summary>
    /// "All" sends no status key at all rather than an empty value.
    /// </summary>
    protected override IReadOnlyDictionary<string, string> Filters =>
        StatusFilter.Value.Length > 0
            ? new Dictionary<string, string> { ["status"] = StatusFilter.Value }
            : new Dictionary<string, string>();

    protected override Task<ContentPage<Campaign>> FetchAsync(ContentQuery query, CancellationToken ct) =>
        _svc.Api.GetCampaignsAsync(query, ct);

    protected override CampaignRowViewModel Wrap(Campaign model) => new(model, Loc);

    [RelayCommand]
    private async Task CancelSendAsync(CampaignRowViewModel? row)
    {
        // CanCancel is the row's snapshot, so this guards against stale or null rows before
        // prompting.
        if (row == null || !row.CanCancel) return;
        if (!await _svc.Prompts.ConfirmAsync(Loc["Notify_Cancel"],
                Loc.Format("Notify_ConfirmCancel", row.Title), Loc["Notify_Cancel"], Loc["Content_Close"]))
            return;
        try
        {
            // On success the list reloads to pick up the new status; any exception is reported
            // through ShowFailure.
            await _svc.Api.CancelCampaignAsync(row.Model.Id);
            ShowSuccess("Content_DoneUpdate");
            await LoadAsync();
        }
        catch (Exception ex) { ShowFailure(ex); }
    }

    private void Translate()
    {
        foreach (var o in StatusOptions) o.Label = Loc[o.LabelKey];
    }

    protected override void OnLanguageChanged()
    {
        Translate();
        base.OnLanguageChanged();
    }

    /// <summary>
    /// Page resets to 1 because the current page may not exist under the new filter; the load is
    /// not awaited.
    /// </summary>
    partial void OnStatusFilterChanged(ContentOption value) { Page = 1; _ = LoadAsync(); }
}
