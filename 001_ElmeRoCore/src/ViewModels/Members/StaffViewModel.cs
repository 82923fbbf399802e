/*
 * Drives a staff-management screen whose members, trash and roles tabs depend on the permissions
 * fetched in LoadAsync, which must run before anything else loads. Member and trash listing live
 * in child list view models that read this class's current Access and user id through lambdas;
 * roles are loaded here and rebuilt into rows and filter options. Create and edit forms open as a
 * single panel whose Saved and Cancelled callbacks close it, post a notice and reload the lists.
 * Notices and role errors are stored as a factory and an exception so a language change can
 * re-render them.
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
using ElmeRo.Core.Platform;

namespace ElmeRo.Core.ViewModels.Members;

/// <summary>Staff management. Three tabs — members &amp; trainers, deleted "trash" (restore, for
/// restore-capable roles), roles (v2 only). One form for create and edit, shown as a panel over the list.</summary>
public sealed partial class StaffViewModel : ViewModelBase
{
    private readonly IMembersApi _api;
    private readonly IAccessService _accessService;
    private readonly ISessionContext _session;
    private readonly IDialogService _dialogs;
    private readonly IFilePicker _files;

    // The logged-in admin can edit themselves; the session has to follow the save.
    private readonly Func<Task>? _refreshMe;

    /// <summary>
    /// Factory behind Notice, kept so OnLanguageChanged can re-render the current notice in the new
    /// language; null means no notice.
    /// </summary>
    private Func<string>? _noticeText;
    /// <summary>
    /// Last role-load failure, kept so its message can be re-described after a language change.
    /// </summary>
    private Exception? _rolesError;

    public ObservableCollection<SegmentViewModel> Tabs { get; } = [];

    /// <summary>All gym roles (system + custom) when v2 — the "Manage roles" tab.</summary>
    public ObservableCollection<RoleRowViewModel> Roles { get; } = [];
    /// <summary>
    /// Raw role list from the API, including roles that BuildRoleRows filters out; also handed to
    /// the staff form and to the reassign picker in DeleteRole.
    /// </summary>
    private IReadOnlyList<GymRole> _roles = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoAccess), nameof(ShowList))]
    private bool _isReady;

    /// <summary>
    /// Starts as Access.ForRole(null) until LoadAsync replaces it with the fetched access; the
    /// notify list covers every permission-derived flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanList), nameof(CanCreate), nameof(CanRestore), nameof(CanCreateRole), nameof(NoAccess), nameof(ShowList))]
    private Access _access = Access.ForRole(null);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMembersTab), nameof(IsDeletedTab), nameof(IsRolesTab), nameof(ShowAddStaff), nameof(ShowAddRole))]
    private SegmentViewModel? _selectedTab;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPanel), nameof(ShowList))]
    private ViewModelBase? _panel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    private string? _notice;

    [ObservableProperty] private bool _rolesLoading;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRolesError))]
    private string? _rolesErrorText;
    public StaffViewModel(
        IMembersApi api,
        IAccessService access,
        ISessionContext session,
        ILocalizer loc,
        IDialogService dialogs,
        IFilePicker files,
        Func<Task>? refreshMe = null)
        : base(loc)
    {
        _api = api;
        _accessService = access;
        _session = session;
        _dialogs = dialogs;
        _files = files;
        _refreshMe = refreshMe;

        // The lambdas read Access and the session user at call time, so the lists see the Access
        // that LoadAsync assigns later rather than the initial one.
        Members = new StaffListViewModel(api, loc, () => Access, () => session.Current?.User.Id);
        Deleted = new DeletedStaffViewModel(api, loc, () => Access);

        // Filter options. A role is a value — id for v2, literal rule_id for legacy.
        RoleFilters = [new PickItem("", ""), new PickItem("2", ""), new PickItem("3", "")];

        Translate();
    }

    public StaffListViewModel Members { get; }
    public DeletedStaffViewModel Deleted { get; }

    public bool IsV2 => _api.Flavor == ApiFlavor.V2;
    public bool IsLegacy => !IsV2;

    public string? Subtitle => _session.Current?.User.Gym?.Name;
    public string SearchPlaceholder => IsV2 ? Loc["Staff_Search"] : Loc["Staff_SearchName"];

    public IReadOnlyList<PickItem> RoleFilters { get; private set; } = [];

    /// <summary>
    /// The list hides while a form panel is open, before LoadAsync finishes, or without list
    /// permission.
    /// </summary>
    public bool ShowList => IsReady && CanList && Panel is null;

    public bool CanList => Access.Can("staff list");
    public bool CanCreate => Access.Can("create staff");
    public bool CanRestore => Access.Can("restore staff");
    public bool CanCreateRole => IsV2 && Access.Can("create roles");

    /// <summary>
    /// Only true once loading has finished, so the no-access message does not flash while
    /// permissions are still unknown.
    /// </summary>
    public bool NoAccess => IsReady && !CanList;
    public bool ShowAddStaff => CanCreate && !IsRolesTab;
    public bool ShowAddRole => CanCreateRole && IsRolesTab;

    public bool IsMembersTab => SelectedTab?.Key == "members";
    public bool IsDeletedTab => SelectedTab?.Key == "deleted";
    public bool IsRolesTab => SelectedTab?.Key == "roles";

    public bool HasPanel => Panel is not null;
    public bool HasNotice => !string.IsNullOrEmpty(Notice);
    public bool HasRolesError => RolesErrorText is not null;

    /// <summary>Two-way-bound.</summary>
    public string FilterPhone
    {
        get => Members.GetFilter("phone") ?? "";
        set { Members.SetFilter("phone", value); OnPropertyChanged(); }
    }

    public PickItem? FilterRole
    {
        get
        {
            // v2 becomes role_id; legacy stays rule_id and the literals "2"/"3".
            var @field = IsV2 ? "role_id" : "rule_id";
            // An unset filter compares as "", which matches the leading "any" option; for example,
            // a legacy rule_id filter of "3" selects the item whose value is "3".
            return RoleFilters.FirstOrDefault(r => r.Value == (Members.GetFilter(@field) ?? ""));
        }
        // A null selection passes a null value, so what clearing the filter does is up to
        // SetFilter.
        set { Members.SetFilter(IsV2 ? "role_id" : "rule_id", value?.Value); OnPropertyChanged(); }
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // The filter values live in Members, so both bound filter properties are raised afterwards
        // to make the controls re-read them.
        Members.ClearFiltersCommand.Execute(null);
        OnPropertyChanged(nameof(FilterPhone));
        OnPropertyChanged(nameof(FilterRole));
    }

    public async Task LoadAsync()
    {
        // Access must be assigned before the tabs are built, because the trash and roles tabs are
        // added only when the fetched permissions allow them.
        Access = await _accessService.GetAsync();

        Tabs.Clear();
        Tabs.Add(new SegmentViewModel("members", "Staff_Tab_members"));
        if (CanRestore)
            Tabs.Add(new SegmentViewModel("deleted", "Staff_Tab_deleted"));
        if (IsV2 && Access.Can("roles list"))
            Tabs.Add(new SegmentViewModel("roles", "Staff_Tab_roles"));
        Translate();

        // Set before the permission check so a user without list rights sees NoAccess instead of
        // an endless loading state.
        IsReady = true;
        if (!CanList)
            return;

        // Tabs[0] is the members tab added unconditionally above, so this index is always valid.
        var membersLoad = SelectTabAsync(Tabs[0]);
        if (IsV2)
            await Task.WhenAll(membersLoad, LoadRolesAsync()); // member rows show role chips — need the role list
        else
            await membersLoad;
    }

    [RelayCommand]
    private Task SelectTab(SegmentViewModel? tab) => tab is null ? Task.CompletedTask : SelectTabAsync(tab);

    private Task SelectTabAsync(SegmentViewModel tab)
    {
        // Exactly one tab is marked selected, compared by reference, so a different instance with
        // the same key would leave none selected.
        foreach (var t in Tabs)
            t.IsSelected = ReferenceEquals(t, tab);
        SelectedTab = tab;

        // Each tab switch reloads its own data, and members and trash jump back to the first page.
        return tab.Key switch
        {
            "deleted" => Deleted.Reload(resetPage: true),
            "roles" => LoadRolesAsync(),
            _ => ReloadMembers(resetPage: true),
        };
    }

    private Task ReloadMembers(bool resetPage = false) => Members.Reload(resetPage);

    // --- roles (v2) -----------------------------------------------------------

    [RelayCommand]
    public async Task LoadRolesAsync()
    {
        if (!IsV2) return;

        // Both the error text and the stored exception are cleared up front so a successful retry
        // removes a stale message.
        RolesLoading = true;
        RolesErrorText = null;
        _rolesError = null;
        try
        {
            _roles = await _api.RolesAsync();
            BuildRoleRows();
        }
        catch (Exception ex)
        {
            _rolesError = ex;
            // On failure _roles keeps its previous contents and the rows are not rebuilt.
            RolesErrorText = ApiErrors.Describe(ex, Loc);
        }
        finally { RolesLoading = false; }
    }

    private void BuildRoleRows()
    {
        Roles.Clear();
        // Only roles accepted by RoleRules.IsGymRole become rows.
        foreach (var role in _roles.Where(RoleRules.IsGymRole))
        {
            var label = role.Label?.Pick(Loc.Language);
            // Fallback order: localized label, then a translated name for admin and captain, then
            // the raw role name.
            if (string.IsNullOrEmpty(label))
                label = role.Name is "admin" or "captain" ? Loc["Role_" + role.Name] : role.Name;

            // An explicit role colour wins; otherwise a fixed colour is chosen by role name, with
            // a shared default for custom roles.
            var color = !string.IsNullOrWhiteSpace(role.Color) ? role.Color
                : role.Name == "admin" ? "#FF7500"
                : role.Name == "captain" ? "#228BE6"
                : "#BE4BDB";
            // The permission count prefers the server total, then the size of the permissions
            // list, then 0; system roles can never be edited or deleted from here.
            Roles.Add(new RoleRowViewModel(role, label, color, role.Description?.Pick(Loc.Language) ?? "",
                role.IsSystem,
                Loc[RoleRules.ActsAsAdmin(role) ? "Role_admin" : "Role_captain"],
                role.UsersCount ?? 0,
                role.PermissionsCount ?? role.Permissions?.Count ?? 0,
                !role.IsSystem && Access.Can("update roles"),
                !role.IsSystem && Access.Can("delete roles")));
        }

        // The filters are rebuilt from the rows, so a v2 filter uses the role id formatted with
        // the invariant culture and the row's localized label.
        var filters = new List<PickItem> { new("", Loc["Filter_Any"]) };
        if (IsV2)
            filters.AddRange(Roles.Select(r => new PickItem(r.Role.Id.ToString(CultureInfo.InvariantCulture), r.Label)));
        else
            filters.AddRange(new[] { new PickItem("2", Loc["Role_admin"]), new PickItem("3", Loc["Role_captain"]) });

        RoleFilters = filters;
        OnPropertyChanged(nameof(RoleFilters));
        // FilterRole is re-raised because its matching item is looked up in the list that was just
        // replaced.
        OnPropertyChanged(nameof(FilterRole));
    }

    [RelayCommand]
    private void AddRole()
    {
        if (CanCreateRole) ShowRoleForm(null);
    }

    [RelayCommand]
    private void EditRole(RoleRowViewModel row)
    {
        if (row is not null && row.CanEdit) ShowRoleForm(row.Role);
    }

    private void ShowRoleForm(GymRole? role)
    {
        var form = new RoleFormViewModel(_api, Access, Loc, role)
        {
            Saved = editing => _ = AfterRoleSaveAsync(editing ? "Msg_Updated" : "Msg_Created"),
            Cancelled = ClosePanel,
        };
        SetPanel(form);
        // The form is shown first and loads its data in the background without being awaited.
        _ = form.LoadAsync();
    }

    [RelayCommand]
    private async Task DeleteRole(RoleRowViewModel? row)
    {
        if (row is null || !row.CanDelete) return;

        int? reassign = null;
        // Deleting a role that still has users requires choosing a replacement from the grantable
        // roles other than the one being deleted.
        if (row.UsersCount > 0)
        {
            // No silent unassignment — pick where the people go.
            var options = RoleRules.Grantable(_roles, Access)
                .Where(r => r.Id != row.Role.Id)
                .Select(r => new PickOption(r.Id, Roles.FirstOrDefault(x => x.Role.Id == r.Id)?.Label ?? r.Name))
                .ToList();
            reassign = await _dialogs.PickAsync(Loc["Confirm_DeleteTitle"],
                Loc.Format("Staff_Roles_ReassignHint", row.Label, row.UsersCount),
                Loc["Staff_Roles_ReassignTo"], options, Loc["Action_Delete"], Loc["Action_Cancel"]);
            // A null pick means the dialog was cancelled, so nothing is deleted.
            if (reassign is null) return;
        }
        else if (!await _dialogs.ConfirmAsync(Loc["Confirm_DeleteTitle"],
            Loc.Format("Confirm_DeleteMessage", row.Label),
            Loc["Action_Delete"], Loc["Action_Cancel"], danger: true))
        {
            return;
        }

        try
        {
            // reassign stays null when the role has no users and the plain confirmation was
            // accepted.
            await _api.DeleteRoleAsync(row.Role.Id, reassign);
            await AfterRoleSaveAsync("Msg_Deleted");
        }
        catch (Exception ex) { SetNotice(() => ApiErrors.Message(ex, Loc)); }
    }

    private async Task AfterRoleSaveAsync(string doneKey)
    {
        // Closes the panel only when it holds a role form, so a delete started from the list
        // leaves any other panel alone.
        if (Panel is RoleFormViewModel) ClosePanel();
        SetNotice(() => Loc[doneKey]);
        await LoadRolesAsync(); // roles in the filter list and the "Roles" column are stale otherwise
    }

    // --- staff ----------------------------------------------------------------

    [RelayCommand]
    private void Add()
    {
        if (CanCreate) ShowStaffForm(null);
    }

    [RelayCommand]
    private void Edit(StaffRowViewModel row)
    {
        if (row is not null && row.CanEdit) ShowStaffForm(row.Member);
    }

    private void ShowStaffForm(Member? member)
    {
        // Editing one's own record is detected by matching the member id against the session user.
        var self = member is not null && member.Id == _session.Current?.User.Id;
        var form = new StaffFormViewModel(_api, Access, Loc, _files, member, self, _roles)
        {
            Saved = (editing, changed) => _ = AfterStaffSaveAsync(editing ? "Msg_Updated" : "Msg_Created", changed && self),
            Cancelled = ClosePanel,
        };
        SetPanel(form);
        _ = form.LoadLookupsAsync();
    }

    [RelayCommand]
    private async Task Delete(StaffRowViewModel row)
    {
        if (row is null || !row.CanDelete) return;
        if (!await _dialogs.ConfirmAsync(Loc["Confirm_DeleteTitle"],
            Loc.Format("Confirm_DeleteMessage", row.Name) + "\n" + Loc["Staff_DeleteHint"],
            Loc["Action_Delete"], Loc["Action_Cancel"], danger: true)) return;

        try
        {
            await _api.DeleteStaffAsync(row.Id);
            await AfterStaffSaveAsync("Msg_Deleted", reloadMe: false);
        }
        catch (Exception ex) { SetNotice(() => ApiErrors.Message(ex, Loc)); }
    }

    // --- trash ----------------------------------------------------------------

    [RelayCommand]
    private async Task Restore(DeletedRowViewModel row)
    {
        // Both the row's own flag and the screen-level restore permission must allow it.
        if (row is null || !row.CanRestore || !CanRestore) return;
        if (!await _dialogs.ConfirmAsync(Loc["Trash_Restore"],
            Loc.Format("Trash_ConfirmRestore", row.Name),
            Loc["Trash_Restore"], Loc["Action_Cancel"], danger: false)) return;

        try
        {
            await _api.RestoreStaffAsync(row.Id);
            SetNotice(() => Loc["Msg_Restored"]);
            // The trash list stays on its current page after a restore.
            await Deleted.Reload(resetPage: false);
        }
        catch (Exception ex) { SetNotice(() => ApiErrors.Message(ex, Loc)); }
    }

    private async Task AfterStaffSaveAsync(string doneKey, bool reloadMe)
    {
        if (Panel is StaffFormViewModel) ClosePanel();
        SetNotice(() => Loc[doneKey]);

        // If the admin just changed themselves, refresh the session so it follows. Only after
        // the panel is closed.
        if (reloadMe && _refreshMe is not null)
        {
            // A failed session refresh is swallowed so the member list still reloads.
            try { await _refreshMe(); } catch (Exception) { /* the list below reloads anyway */ }
        }

        await ReloadMembers(resetPage: false);
        // Role rows carry user counts, which change after any staff create, edit or delete.
        if (IsV2) await LoadRolesAsync(); // the roles tab shows user counts
    }

    [RelayCommand]
    public void ClosePanel() => SetPanel(null);

    private void SetPanel(ViewModelBase? next)
    {
        // The outgoing panel is disposed only when it is a different instance, so setting the same
        // panel again keeps it alive.
        var previous = Panel;
        Panel = next;
        if (!ReferenceEquals(previous, next))
            previous?.Dispose();
    }

    private void SetNotice(Func<string>? f)
    {
        _noticeText = f;
        // Passing null clears both the factory and the displayed text, which is how DismissNotice
        // works.
        Notice = f?.Invoke();
    }

    [RelayCommand] private void DismissNotice() => SetNotice(null);

    private void Translate()
    {
        foreach (var tab in Tabs)
            tab.Label = Loc[tab.LabelKey];

        // Role labels follow the language, so the rows and filters are rebuilt.
        if (_roles.Count > 0 || IsLegacy) BuildRoleRows();
        else RoleFilters[0].Label = Loc["Filter_Any"];
    }

    protected override void OnLanguageChanged()
    {
        Translate();
        OnPropertyChanged(nameof(SearchPlaceholder));
        // The stored factory and exception are re-evaluated so the visible notice and role error
        // switch language as well.
        if (_noticeText is not null) Notice = _noticeText();
        if (_rolesError is not null) RolesErrorText = ApiErrors.Describe(_rolesError, Loc);
    }

    public override void Dispose()
    {
        // The open panel and both child lists are disposed before the base class.
        Panel?.Dispose();
        Members.Dispose();
        Deleted.Dispose();
        base.Dispose();
    }
}
