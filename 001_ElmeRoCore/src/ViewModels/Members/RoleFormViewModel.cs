/*
 * Backs a form that creates or edits a gym role: bilingual label and description text, a colour, a
 * choice between two legacy rule ids, and a searchable set of permission checkboxes grouped by
 * page. LoadAsync must run before the picker has content. It fetches the permission catalog and,
 * when editing, the role itself at the same time, then builds page and item view models with the
 * role's permissions ticked. Item changes flow back through OnPermissionChanged to keep the
 * selected count current. SaveAsync validates, sends the selected names through create or update,
 * and reports through Saved, while a language change retranslates labels and error text.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Members;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Members;

/// <summary>Add / edit a custom role — its labels, access assignment and full permission picker.</summary>
public sealed partial class RoleFormViewModel : ViewModelBase
{
    public static readonly IReadOnlyList<string> Swatches =
        ["#FF7500", "#228BE6", "#12B886", "#BE4BDB", "#FAB005", "#E64980", "#15AABF", "#868E96"];

    /// <summary>
    /// Permission the current user needs before a role may be marked as acting like an admin; both
    /// the constructor and the ActsAsAdmin setter check it.
    /// </summary>
    private const string CreateGymAdminsPermission = "create gym admins";

    private readonly IMembersApi _api;
    private readonly Auth.Access _access;
    private IReadOnlyList<CatalogPage> _catalog = [];

    /// <summary>Null when creating.</summary>
    private GymRole? _role;

    private Exception? _loadError;
    /// <summary>
    /// Kept as a function rather than a string so OnLanguageChanged can render the server message
    /// again in the new language.
    /// </summary>
    private Func<string>? _serverError;

    public RoleFormViewModel(IMembersApi api, Auth.Access access, ILocalizer loc, GymRole? role) : base(loc)
    {
        _api = api;
        _access = access;
        _role = role;
        _labelAr = role?.Label?.Ar ?? "";
        _labelEn = role?.Label?.En ?? "";
        _descriptionAr = role?.Description?.Ar ?? "";
        _descriptionEn = role?.Description?.En ?? "";
        _color = role?.Color ?? Swatches[0];
        // An existing admin-rule role keeps the admin id only if the current user holds the
        // create-gym-admins permission; every other case, including creating a role, falls back to
        // the captain id.
        _legacyRuleId = role?.LegacyRuleId is StaffForm.AdminRuleId && access.Can(CreateGymAdminsPermission) ? StaffForm.AdminRuleId : StaffForm.CaptainRuleId;
    }

    public bool IsEditing => _role is not null;
    public string Title => IsEditing ? Loc["RoleForm_EditTitle"] : Loc["RoleForm_AddTitle"];
    public ObservableCollection<PermissionPageViewModel> Pages { get; } = [];

    public Action<bool>? Saved { get; init; }
    public Action? Cancelled { get; init; }

    [ObservableProperty]
    private string _labelAr;

    [ObservableProperty]
    private string _labelEn;

    [ObservableProperty]
    private string _descriptionAr;

    [ObservableProperty]
    private string _descriptionEn;

    [ObservableProperty]
    private string _color;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ActsAsAdmin), nameof(ActsAsCaptain))]
    private int _legacyRuleId;

    [ObservableProperty]
    private string _permissionSearch = "";

    [ObservableProperty]
    private string? _labelArError;

    [ObservableProperty]
    private string? _labelEnError;

    [ObservableProperty]
    private string? _permissionsError;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasServerError))]
    private string? _serverErrorText;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLoadError))]
    private string? _loadErrorText;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isSaving;

    public IReadOnlyList<string> ColorSwatches => Swatches;
    public bool CanActAsAdmin => _access.Can(CreateGymAdminsPermission);
    /// <summary>
    /// Setting false does nothing, and setting true without permission does nothing either. The
    /// notification is raised even when the value is unchanged, so a two-way bound toggle snaps
    /// back to the real state.
    /// </summary>
    public bool ActsAsAdmin { get => LegacyRuleId == StaffForm.AdminRuleId; set { if (value && CanActAsAdmin) LegacyRuleId = StaffForm.AdminRuleId; OnPropertyChanged(nameof(ActsAsAdmin)); } }
    public bool ActsAsCaptain { get => LegacyRuleId == StaffForm.CaptainRuleId; set { if (value) LegacyRuleId = StaffForm.CaptainRuleId; OnPropertyChanged(nameof(ActsAsCaptain)); } }
    public bool HasServerError => !string.IsNullOrEmpty(ServerErrorText);
    public bool HasLoadError => LoadErrorText is not null;
    public string SelectedCountText => Loc.Format("RoleForm_SelectedCount", SelectedPermissions.Count);
    /// <summary>
    /// Flattens all pages, keeps the checked names, removes duplicates across pages and sorts
    /// ordinally, so checked "b", "a", "b" yields ["a", "b"]; SaveAsync sends exactly this list.
    /// </summary>
    public IReadOnlyList<string> SelectedPermissions =>
        [.. Pages.SelectMany(p => p.Items).Where(i => i.IsChecked).Select(i => i.Name).Distinct().OrderBy(n => n, StringComparer.Ordinal)];

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        LoadErrorText = null;
        _loadError = null;
        try
        {
            // Both requests start before either is awaited, so they run at the same time; when
            // creating, the role task is already complete with null.
            var catalogTask = _api.PermissionsCatalogAsync();
            var roleTask = _role is null ? Task.FromResult<GymRole?>(null) : LoadRoleAsync(_role.Id);
            _catalog = RoleRules.GymCatalog(await catalogTask);
            var role = await roleTask;
            if (role is not null)
            {
                _role = role;
                // Server values replace the constructor's copies only where the server sent them;
                // a missing label keeps the text the form already held.
                LabelAr = role.Label?.Ar ?? LabelAr;
                LabelEn = role.Label?.En ?? LabelEn;
                DescriptionAr = role.Description?.Ar ?? DescriptionAr;
                DescriptionEn = role.Description?.En ?? DescriptionEn;
            }
            // When creating, or when the role has no permissions, this starts from an empty
            // ordinal set, so nothing is ticked.
            BuildPages(new HashSet<string>(_role?.Permissions ?? [], StringComparer.Ordinal));
        }
        catch (Exception ex)
        {
            _loadError = ex;
            // The exception itself is kept so OnLanguageChanged can describe it again in another
            // language.
            LoadErrorText = ApiErrors.Describe(ex, Loc);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task<GymRole?> LoadRoleAsync(int id) => await _api.RoleAsync(id);

    private void BuildPages(HashSet<string> selected)
    {
        Pages.Clear();
        foreach (var page in _catalog)
        {
            var items = page.Permissions
                .Select(p => new PermissionItemViewModel(p, !_access.Can(p.Name)) { IsChecked = selected.Contains(p.Name) })
                .ToList();
            var vm = new PermissionPageViewModel(page, items);
            // Each item's callback captures its own page view model, so OnPermissionChanged can
            // find sibling items on the same page.
            foreach (var item in items) item.Changed = changed => OnPermissionChanged(vm, changed);
            vm.Touched = () => OnPropertyChanged(nameof(SelectedCountText));
            Pages.Add(vm);
        }
        // Translate runs before ApplySearch because the search matches against the translated page
        // and item labels.
        Translate();
        ApplySearch();
        OnPropertyChanged(nameof(SelectedCountText));
    }

    private void OnPermissionChanged(PermissionPageViewModel page, PermissionItemViewModel item)
    {
        // Ticking an "update" item also ticks the page's "view" item, unless that item is already
        // checked or is locked; unticking "update" leaves "view" as it is.
        if (item.IsChecked && item.Action == "update")
        {
            var view = page.Items.FirstOrDefault(i => i.Action == "view");
            if (view is { IsChecked: false, IsLocked: false }) view.IsChecked = true;
        }
        page.Refresh();
        // While the page reports Syncing, the count notification for each item is skipped; the
        // page's Touched callback raises it instead.
        if (!page.Syncing) OnPropertyChanged(nameof(SelectedCountText));
        PermissionsError = null;
    }

    partial void OnPermissionSearchChanged(string value) => ApplySearch();

    private void ApplySearch()
    {
        var query = PermissionSearch.Trim();
        foreach (var page in Pages)
        {
            // An empty query, or one found in the page label, shows every item on that page.
            // Otherwise an item shows only if its label or permission name contains the query,
            // ignoring case, and a page with no visible items is hidden.
            var pageMatches = query.Length == 0 || page.Label.Contains(query, StringComparison.OrdinalIgnoreCase);
            var any = false;
            foreach (var item in page.Items)
            {
                item.IsVisible = pageMatches || item.Label.Contains(query, StringComparison.OrdinalIgnoreCase)
                                             || item.Name.Contains(query, StringComparison.OrdinalIgnoreCase);
                any |= item.IsVisible;
            }
            page.IsVisible = any;
        }
    }

    [RelayCommand]
    private void PickColor(string? color)
    {
        if (!string.IsNullOrWhiteSpace(color)) Color = color;
    }

    private bool CanSave() => !IsSaving;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        SetServerError(null);
        // All three checks run before returning, so every field error appears at once; the old
        // server error is cleared first.
        LabelArError = string.IsNullOrWhiteSpace(LabelAr) ? Loc["RoleForm_E_LabelRequired"] : null;
        LabelEnError = string.IsNullOrWhiteSpace(LabelEn) ? Loc["RoleForm_E_LabelRequired"] : null;
        var perms = SelectedPermissions;
        PermissionsError = perms.Count == 0 ? Loc["RoleForm_E_PermissionsRequired"] : null;
        if (LabelArError is not null || LabelEnError is not null || PermissionsError is not null) return;

        // Through CanSave this disables SaveCommand, blocking a second submit while the request is
        // in flight.
        IsSaving = true;
        try
        {
            var body = RoleRules.Body(LabelAr, LabelEn, DescriptionAr, DescriptionEn, Color, LegacyRuleId, perms);
            if (_role is null) await _api.CreateRoleAsync(body);
            else await _api.UpdateRoleAsync(_role.Id, body);
            // Passes true after an update and false after a create.
            Saved?.Invoke(IsEditing);
        }
        catch (Exception ex)
        {
            SetServerError(() => ApiErrors.Message(ex, Loc));
        }
        finally
        {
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

    private void Translate()
    {
        foreach (var page in Pages)
        {
            var key = "RoleForm_Page_" + page.Page.Page;
            // Uses the catalog's own label for the current language if it is non-empty, then a
            // localized "RoleForm_Page_<page>" entry, then the raw page key; a lookup that returns
            // its key unchanged counts as missing.
            page.Label = page.Page.Label?.Pick(Loc.Language) is { Length: > 0 } named ? named
                : (Loc[key] is var l && l != key ? l : page.Page.Page);
            foreach (var item in page.Items)
            {
                var actionKey = "RoleForm_Action_" + item.Action;
                // Actions with no entry of their own all share the generic "RoleForm_Action_other"
                // label.
                item.Label = Loc[actionKey] is var t && t != actionKey ? t : Loc["RoleForm_Action_other"];
            }
        }
    }

    protected override void OnLanguageChanged()
    {
        Translate();
        ApplySearch();
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(SelectedCountText));
        // Only errors remembered from the last load or save are rendered again; field validation
        // errors keep their old language until the next save.
        if (_loadError is not null) LoadErrorText = ApiErrors.Describe(_loadError, Loc);
        if (_serverError is not null) ServerErrorText = _serverError();
    }
}
