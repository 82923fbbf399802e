/*
 * Drives a players page with segmented views, a filter panel, and detail or edit panels. LoadAsync
 * fetches the user's Access, builds the segments, and selects the first one. Each segment routes
 * to either the Deleted list or to List with a matching PlayerView. While Panel holds a detail or
 * form view model the list is hidden, and SetPanel disposes whichever panel it replaces. Delete,
 * remove and restore each check their gate, confirm through the dialog service, run the API call
 * through RunAsync, then post a notice and reload the visible list.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Platform;

namespace ElmeRo.Core.ViewModels.Members;

public sealed partial class PlayersViewModel : ViewModelBase
{
    private readonly IMembersApi _api;
    private readonly IAccessService _accessService;
    private readonly ISessionContext _session;
    private readonly IDialogService _dialogs;
    private readonly TimeProvider _clock;

    public PlayersViewModel(IMembersApi api, IAccessService access, ISessionContext session,
        ILocalizer loc, IDialogService dialogs, TimeProvider clock) : base(loc)
    {
        _api = api;
        _accessService = access;
        _session = session;
        _dialogs = dialogs;
        _clock = clock;

        // Both sub-lists live as long as this view model and are disposed in Dispose.
        List = new PlayerListViewModel(api, loc, clock);
        Deleted = new DeletedPlayersViewModel(api, loc);

        // Kept items, not language-keyed strings: OnLanguageChanged relabels in place, so
        // the filter panel's bindings keep holding the same instance switch by switch.
        Genders = [new PickItem("", ""), new PickItem("Male", ""), new PickItem("Female", "")];
        // Views is still empty here, so this labels only the gender items; BuildViews labels the
        // segments once they exist.
        Translate();
    }

    public ObservableCollection<SegmentViewModel> Views { get; } = [];

    /// <summary>
    /// Every Can* gate reads Access, so a new Access re-raises all of them along with NoAccess and
    /// ShowList.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanList), nameof(CanCreate),
        nameof(CanUpdate), nameof(CanDelete), nameof(CanRestore), nameof(CanRemove),
        nameof(NoAccess), nameof(ShowList))]
    public partial Access Access { get; set; } = Access.ForRole(null);

    /// <summary>True once the first access fetch has come back, so a module with nothing
    /// to show can say "no access" instead of sitting blank.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NoAccess), nameof(ShowList))]
    public partial bool IsReady { get; set; }

    public PlayerListViewModel List { get; }
    public DeletedPlayersViewModel Deleted { get; }

    // --- page mode, driven by the server the user signed in to ----------------

    public bool IsV2 => _api.Flavor == ApiFlavor.V2;
    /// <summary>
    /// Read from _api.Flavor on each access and never raised as changed.
    /// </summary>
    public bool IsLegacy => !IsV2;

    public string SearchPlaceholder =>
        IsV2 ? Loc["Players_SearchHint"] : Loc["Players_SearchName"];

    public string? Subtitle => _session.Current?.User.Gym?.Name;

    // --- visibility --------------------------------------------------------------

    public bool ShowList => IsReady && CanList && Panel is null;
    /// <summary>
    /// Requiring IsReady keeps a page that is still loading from being shown as "no access".
    /// </summary>
    public bool NoAccess => IsReady && !CanList;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPanel), nameof(ShowList))]
    public partial ViewModelBase? Panel { get; set; }

    public bool HasPanel => Panel is not null;

    // --- per-capability gates --------------------------------------------------

    public bool CanList => Access.Can("players list");
    public bool CanCreate => Access.Can("create players");
    public bool CanUpdate => Access.Can("update players");
    public bool CanDelete => Access.Can("delete players");
    public bool CanRestore => Access.Can("restore players");
    public bool CanRemove => Access.Can("remove players from gym");

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDeletedView),
        nameof(ShowExpiredNote), nameof(ShowQueryTools))]
    public partial SegmentViewModel? SelectedView { get; set; }

    /// <summary>
    /// The "deleted" segment exists only if CanRestore was true when BuildViews ran.
    /// </summary>
    public bool IsDeletedView => SelectedView?.Key == "deleted";

    /// <summary>
    /// Outside the deleted view exactly one of these two is true, and inside it both are false.
    /// List.SupportsQuery raises no change here, so SelectViewAsync raises both by hand.
    /// </summary>
    public bool ShowExpiredNote => !IsDeletedView && !List.SupportsQuery;

    public bool ShowQueryTools => !IsDeletedView && List.SupportsQuery;

    // --- the filter panel's typed fields ---

    public PickItem? FilterGender
    {
        // The stored filter value is mapped back to one of the kept Genders items. A missing
        // filter reads as "", which matches the first item, and a value outside the list yields
        // null.
        get => Genders.FirstOrDefault(g => g.Value == (List.GetFilter("gender") ?? ""));
        set
        {
            // Choosing null passes a null value on to List's filter.
            List.SetFilter("gender", value?.Value);
            OnPropertyChanged();
        }
    }

    public IReadOnlyList<PickItem> Genders { get; }

    public string FilterPhone
    {
        get => List.GetFilter("phone") ?? "";
        set
        {
            List.SetFilter("phone", value);
            OnPropertyChanged();
        }
    }

    public string FilterCardNumber
    {
        get => List.GetFilter("card_number") ?? "";
        set
        {
            List.SetFilter("card_number", value);
            OnPropertyChanged();
        }
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // These three values live in List's filter store, so nothing else tells the bindings that
        // they changed after clearing.
        List.ClearFiltersCommand.Execute(null);
        OnPropertyChanged(nameof(FilterPhone));
        OnPropertyChanged(nameof(FilterCardNumber));
        OnPropertyChanged(nameof(FilterGender));
    }

    /// <summary>
    /// Keeps the text producer rather than the text, so OnLanguageChanged can render the current
    /// notice again in the new language.
    /// </summary>
    private Func<string>? _noticeText;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))]
    public partial string? Notice { get; set; }
    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    public async Task LoadAsync()
    {
        // Access must be set before BuildViews because BuildViews reads CanRestore. IsReady is set
        // only after the views exist, and stays false if GetAsync throws.
        Access = await _accessService.GetAsync();
        BuildViews();
        IsReady = true;

        if (CanList)
        {
            // The first segment is always "all", since it is added first.
            await SelectViewAsync(Views[0]);
        }
    }

    private void BuildViews()
    {
        // Rebuilding from scratch creates new segment instances on every call.
        Views.Clear();
        foreach (var key in new[] { "all", "active", "today", "expired", "debt" })
        {
            // The label key is the prefix plus the key, so "today" gives "Players_View_today".
            Views.Add(new SegmentViewModel(key, "Players_View_" + key));
        }

        if (CanRestore)
        {
            Views.Add(new SegmentViewModel("deleted", "Players_View_deleted"));
        }

        Translate();
    }

    [RelayCommand]
    private Task SelectView(SegmentViewModel? view) =>
        view is not null ? SelectViewAsync(view) : Task.CompletedTask;

    private Task SelectViewAsync(SegmentViewModel view)
    {
        foreach (var v in Views)
        {
            // Marks the chosen segment as selected and clears the flag on all the others.
            v.IsSelected = v == view;
        }

        SelectedView = view;

        if (view.Key == "deleted")
        {
            // The deleted view reloads Deleted and leaves List.View as it was.
            return Deleted.Reload(resetPage: true);
        }

        // Any key without its own case, including "all", falls back to PlayerView.All.
        List.View = view.Key switch
        {
            "active" => PlayerView.Active,
            "today" => PlayerView.Today,
            "expired" => PlayerView.Expired,
            "debt" => PlayerView.Debt,
            _ => PlayerView.All,
        };

        OnPropertyChanged(nameof(ShowExpiredNote));
        OnPropertyChanged(nameof(ShowQueryTools));
        // Switching segments starts again from the first page, while saves and Refresh reload with
        // resetPage false to keep the current page.
        return List.Reload(resetPage: true);
    }

    [RelayCommand]
    private void Add()
    {
        // The command checks the gate itself, so invoking it without create permission does
        // nothing.
        if (!CanCreate)
        {
            return;
        }

        ShowForm(existing: null);
    }

    [RelayCommand]
    private Task Open(PlayerRowViewModel? row) =>
        row is null ? Task.CompletedTask : OpenAsync(row.Member);

    public Task OpenAsync(Member member)
    {
        // The detail panel gets the current Access and calls back into this view model, so its
        // edit, remove, delete and back actions go through the same gated paths.
        var detail = new PlayerDetailViewModel(_api, Access, member, Loc, _clock)
        {
            EditRequested = m => ShowForm(m),
            RemoveRequested = m => RemoveFromGymAsync(m),
            DeleteRequested = m => DeleteAsync(m),
            BackRequested = ClosePanel,
        };

        SetPanel(detail);
        return detail.LoadAsync();
    }

    [RelayCommand]
    private void Edit(PlayerRowViewModel? row)
    {
        if (row is not null && CanUpdate)
        {
            ShowForm(row.Member);
        }
    }

    private void ShowForm(Member? existing)
    {
        // The city id is null when there is no current session. Saved reports whether an existing
        // member was edited, which picks between Msg_Updated and Msg_Created.
        var form = new PlayerFormViewModel(_api, Loc, _clock, _session.Current?.User.CityId, existing)
        {
            Saved = editing => AfterSaveAsync(editing ? "Msg_Updated" : "Msg_Created"),
            Cancelled = ClosePanel,
        };

        SetPanel(form);
        // The form is shown before its lookups finish, and the returned task is discarded.
        _ = form.LoadLookupsAsync();
    }

    [RelayCommand]
    public void ClosePanel()
    {
        SetPanel(null);
    }

    private void SetPanel(ViewModelBase? next)
    {
        var previous = Panel;
        // Panel is switched before the old panel is disposed, so bindings move off it first.
        // Setting the same instance again does not dispose it.
        Panel = next;

        if (previous is not null && previous != next)
        {
            previous.Dispose();
        }
    }

    [RelayCommand]
    private Task Delete(PlayerRowViewModel? row) =>
        row is null ? Task.CompletedTask : DeleteAsync(row.Member);

    [RelayCommand]
    private Task RemoveFromGym(PlayerRowViewModel? row) =>
        row is null ? Task.CompletedTask : RemoveFromGymAsync(row.Member);

    [RelayCommand]
    private Task Restore(DeletedRowViewModel? row) =>
        row is null ? Task.CompletedTask : RestoreAsync(row.Member);

    public async Task DeleteAsync(Member m)
    {
        if (!CanDelete)
        {
            return;
        }

        // The formatted message and the delete hint are joined on separate lines.
        if (await _dialogs.ConfirmAsync(Loc["Confirm_DeleteTitle"],
                Loc.Format("Confirm_DeleteMessage", m.Name) + "\n" + Loc["Players_DeleteHint"],
                Loc["Action_Delete"], Loc["Action_Cancel"], danger: true))
        {
            // The panel is closed because an open detail panel would still show the deleted
            // member.
            await RunAsync(() => _api.DeletePlayerAsync(m.Id), "Msg_Deleted",
                closePanel: true);
        }
    }

    public async Task RemoveFromGymAsync(Member m)
    {
        if (!CanRemove)
        {
            return;
        }

        if (await _dialogs.ConfirmAsync(Loc["Players_RemoveFromGym"],
                Loc.Format("Players_RemoveConfirm", m.Name),
                Loc["Players_RemoveFromGym"], Loc["Action_Cancel"], danger: true))
        {
            await RunAsync(() => _api.RemovePlayerFromGymAsync(m.Id), "Msg_Removed",
                closePanel: true);
        }
    }

    public async Task RestoreAsync(Member m)
    {
        if (!CanRestore)
        {
            return;
        }

        if (await _dialogs.ConfirmAsync(Loc["Trash_Restore"],
                Loc.Format("Trash_ConfirmRestore", m.Name),
                Loc["Trash_Restore"], Loc["Action_Cancel"], danger: false))
        {
            // Restore comes from deleted-list rows rather than a panel, so the panel is left as it
            // is.
            await RunAsync(() => _api.RestorePlayerAsync(m.Id), "Msg_Restored", closePanel: false);
        }
    }

    /// <summary>
    /// The panel closes only after the action succeeds. An exception from the action or from the
    /// follow-up reload becomes a notice instead of propagating.
    /// </summary>
    private async Task RunAsync(Func<Task> action, string doneKey, bool closePanel)
    {
        try
        {
            await action();
            if (closePanel)
            {
                ClosePanel();
            }
            await AfterSaveAsync(doneKey);
        }
        catch (Exception ex)
        {
            SetNotice(() => ApiErrors.Message(ex, Loc));
        }
    }

    private async Task AfterSaveAsync(string doneKey)
    {
        // Only a form panel is closed here; a detail panel stays open after the reload.
        if (Panel is PlayerFormViewModel)
        {
            ClosePanel();
        }

        SetNotice(() => Loc[doneKey]);
        await (IsDeletedView ? Deleted.Reload(resetPage: false) : List.Reload(resetPage: false));
    }

    private void SetNotice(Func<string>? f)
    {
        _noticeText = f;
        // Passing null clears both the producer and the shown notice.
        Notice = f?.Invoke();
    }

    [RelayCommand]
    private void DismissNotice() => SetNotice(null);

    private void Translate()
    {
        foreach (var v in Views)
        {
            v.Label = Loc[v.LabelKey];
        }

        Genders[0].Label = Loc["Filter_Any"];
        Genders[1].Label = Loc["Gender_Male"];
        Genders[2].Label = Loc["Gender_Female"];
    }

    protected override void OnLanguageChanged()
    {
        Translate();
        OnPropertyChanged(nameof(SearchPlaceholder));
        // The notice is rendered again only when one is showing.
        if (_noticeText is not null)
        {
            Notice = _noticeText();
        }
    }

    [RelayCommand]
    private Task Refresh() => IsDeletedView ? Deleted.Reload(resetPage: false) : List.Reload(resetPage: false);

    public override void Dispose()
    {
        // The open panel is disposed first, then both sub-lists, then the base.
        Panel?.Dispose();
        List.Dispose();
        Deleted.Dispose();
        base.Dispose();
    }
}
