/*
 * Drives the advertisement list screen. The base class pages and loads rows, while this class
 * supplies the fetch, the filters and the row wrapper, and adds commands to open a form, toggle
 * the active flag and delete. Access is fixed at construction from the session role and the
 * backend flag. Without view access, the fetch returns an empty page. Without manage access, no
 * form opens and the row commands return early. The open form is held in Form: its Saved event
 * closes it, shows a success message and reloads, and Cancelled only closes it. Toggle and delete
 * call the API directly, then reload on success or report the exception.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>
/// The advertisement management screen: it lists, creates, edits, toggles and deletes ads
/// (including the image).
///
/// Viewing and managing depend on the signed-in role and on the backend; an account that
/// cannot manage sees the list without any actions.
/// </summary>
public sealed partial class AdvertisementsViewModel : ContentListViewModel<Advertisement, AdRowViewModel>
{
    private readonly ContentServices _svc;

    /// <summary>False only for a legacy school on the Laravel backend.</summary>
    public bool IsV2 { get; }

    public bool CanView { get; }

    /// <summary>Add/edit/toggle/delete are reserved for the ad and news managers.</summary>
    public bool CanManage { get; }

    public bool ShowPlace => !IsV2;

    /// <summary>
    /// A legacy backend shows the legacy subtitle whatever the role; on V2 the choice depends only
    /// on CanManage.
    /// </summary>
    public string Subtitle => Loc[!IsV2 ? "Ads_LegacySubtitle" : CanManage ? "Ads_ManageSubtitle" : "Ads_ViewSubtitle"];

    public IReadOnlyList<ContentOption> StatusOptions { get; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFormOpen))]
    private AdFormViewModel? _form;
    public bool IsFormOpen => Form is not null;

    protected override IReadOnlyDictionary<string, string> Filters
    {
        get
        {
            // The "All" option's empty value, or a legacy backend, sends no filter; otherwise
            // is_active is "1" or "0" as given by StatusOptions.
            if (!IsV2 || StatusFilter.Value.Length == 0) return new Dictionary<string, string>();
            return new Dictionary<string, string>
            {
                ["is_active"] = StatusFilter.Value,
            };
        }
    }

    protected override Task<ContentPage<Advertisement>> FetchAsync(ContentQuery query, CancellationToken ct)
    {
        // Without view rights no request is made and the list simply shows empty.
        if (!CanView) return Task.FromResult(ContentPage<Advertisement>.Empty);
        return _svc.Api.GetAdvertisementsAsync(query, ct);
    }

    protected override AdRowViewModel Wrap(Advertisement model) => new(model, Loc, IsV2, CanManage);

    public AdvertisementsViewModel(ContentServices svc, ISessionContext session, ILocalizer loc)
        : base(loc, "advertisements")
    {
        _svc = svc;
        IsV2 = svc.IsV2;
        // When there is no current session, a null role is passed to ContentAccess.
        CanView = ContentAccess.CanViewAds(session.Current?.Role, IsV2);
        CanManage = ContentAccess.CanManageAds(session.Current?.Role, IsV2);
        // The empty-string value is the no-filter case that Filters checks for.
        StatusOptions = new[]
        {
            new ContentOption("", "Content_All"),
            new ContentOption("1", "Ads_StatusActive"),
            new ContentOption("0", "Ads_StatusInactive"),
        };
        // Assigned through the field so that OnStatusFilterChanged does not run and no load starts
        // during construction.
        _statusFilter = StatusOptions[0];
        Translate();
    }

    [ObservableProperty]
    private ContentOption _statusFilter;

    partial void OnStatusFilterChanged(ContentOption value)
    {
        // Paging restarts at 1 because the filtered result may have fewer pages; the load's task
        // is discarded rather than awaited.
        Page = 1;
        _ = LoadAsync();
    }

    [RelayCommand]
    private void Add() => OpenForm(null);

    [RelayCommand]
    private void Edit(AdRowViewModel? row)
    {
        // The row's own CanManage is checked here, and OpenForm then checks the screen-level
        // CanManage.
        if (row is not null && row.CanManage) OpenForm(row.Model);
    }

    private void OpenForm(Advertisement? ad)
    {
        if (!CanManage) return;
        var form = new AdFormViewModel(_svc, Loc, ad);
        // ad is captured, so the message says "create" for a new ad and "update" for an edited
        // one.
        form.Saved += (_, _) => { CloseForm(); ShowSuccess(ad is null ? "Content_DoneCreate" : "Content_DoneUpdate"); _ = LoadAsync(); };
        form.Cancelled += (_, _) => CloseForm();
        Form = form;
    }

    private void CloseForm()
    {
        // The form is disposed before the reference is cleared and IsFormOpen turns false.
        Form?.Dispose();
        Form = null;
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(AdRowViewModel? row)
    {
        if (row is null || !row.CanManage) return;
        try
        {
            // Only is_active is sent, inverted from the row's current state; for example, an
            // active row sends false.
            var body = new FormBody().Bool("is_active", !row.IsActive);
            await _svc.Api.UpdateAdvertisementAsync(row.Model.Id, body);
            ShowSuccess("Content_DoneUpdate");
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ShowFailure(ex);
        }
    }

    [RelayCommand]
    private async Task DeleteAsync(AdRowViewModel? row)
    {
        if (row is null || !row.CanManage) return;
        // The message is the formatted confirm text with the ad-specific delete hint appended
        // after a space.
        var ok = await _svc.Prompts.ConfirmAsync(
            Loc["Content_ConfirmDeleteTitle"],
            Loc.Format("Content_ConfirmDelete", row.Title) + " " + Loc["Ads_DeleteHint"],
            Loc["Content_Delete"], Loc["Content_Cancel"], true);
        // If the user declines, no API call is made and nothing reloads.
        if (!ok) return;
        try
        {
            await _svc.Api.DeleteAdvertisementAsync(row.Model.Id);
            ShowSuccess("Content_DoneDelete");
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ShowFailure(ex);
        }
    }

    private void Translate()
    {
        foreach (var option in StatusOptions) option.Label = Loc[option.LabelKey];
    }

    protected override void OnLanguageChanged()
    {
        Translate();
        // Subtitle is computed from Loc, so it needs an explicit notification to show the new
        // language.
        OnPropertyChanged(nameof(Subtitle));
        base.OnLanguageChanged();
    }

    public override void Dispose()
    {
        // Any open form is disposed together with the screen.
        Form?.Dispose();
        base.Dispose();
    }
}
