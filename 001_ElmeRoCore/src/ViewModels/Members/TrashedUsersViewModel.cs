/*
 * Lists trashed users and restores them. The list subclass fetches pages through IMembersApi
 * sorted by "-updated_at", and the page view model wraps it, keeping its phone and role filters in
 * the list's own filter state. Loading and restoring both check CanUse, so users without access
 * never send a request. Notices are kept as a function rather than text so OnLanguageChanged can
 * render them again in the new language.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Platform;

namespace ElmeRo.Core.ViewModels.Members;

/// <summary>Trashed users tab, newest change first.</summary>
public sealed class TrashedUsersListViewModel : PagedListViewModel<DeletedRowViewModel>
{
    readonly IMembersApi _api;

    public TrashedUsersListViewModel(IMembersApi api, ILocalizer loc) : base(loc, "-updated_at")
    {
        _api = api;
    }

    protected override Task<PageResult<Member>> FetchAsync(ListQuery query, CancellationToken ct)
    {
        // The search box becomes a "name" filter only when it holds text; an empty term sends the
        // query unchanged.
        var q = SearchTerm.Length > 0 ? query.WithFilter("name", SearchTerm) : query;
        return _api.TrashedUsersAsync(q, ct);
    }

    protected override DeletedRowViewModel Map(Member m, int index) => new(m, Loc);
}

/// <summary>View-model for the trashed users page. Viewing and restoring are allowed only for
/// devs and admins.</summary>
public sealed partial class TrashedUsersViewModel : ViewModelBase
{
    readonly IMembersApi _api;
    readonly IDialogService _dialogs;

    /// <summary>
    /// Recipe for the current notice text, kept so a language change can rebuild it; null means no
    /// notice.
    /// </summary>
    Func<string>? _noticeText;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))]
    string? _notice;

    public TrashedUsersViewModel(IMembersApi api, ISessionContext session, ILocalizer loc, IDialogService dialogs)
        : base(loc)
    {
        _api = api;
        _dialogs = dialogs;
        Role = session.Current?.Role;
        List = new TrashedUsersListViewModel(api, loc);
        // Labels start empty and Translate fills them by position, so the order here must match
        // the indexes used there; the "" value means any role.
        RoleFilters =
        [
            new("", ""), new("2", ""), new("3", ""), new("5", ""),
        ];
        Translate();
    }

    /// <summary>Current user's role; null until the session is established.</summary>
    public Role? Role { get; }
    /// <summary>Dev or admin only.</summary>
    public bool CanUse => Role is ElmeRo.Core.Auth.Role.Dev or ElmeRo.Core.Auth.Role.Admin;
    public bool NoAccess => !CanUse;

    public TrashedUsersListViewModel List { get; }
    public IReadOnlyList<PickItem> RoleFilters { get; }

    public string FilterPhone
    {
        get => List.GetFilter("phone") ?? "";
        set { List.SetFilter("phone", value); OnPropertyChanged(); }
    }

    public PickItem? FilterRole
    {
        // With no rule_id filter set, "" matches the first entry (Any); a stored value matching no
        // entry yields null.
        get => RoleFilters.FirstOrDefault(r => r.Value == (List.GetFilter("rule_id") ?? ""));
        set { List.SetFilter("rule_id", value?.Value); OnPropertyChanged(); }
    }

    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    /// <summary>No-op (and no request) when the user lacks access.</summary>
    public Task LoadAsync() => CanUse ? List.Reload(true) : Task.CompletedTask;

    /// <summary>
    /// The list clears its own filters, but these wrapper properties read from it and raise no
    /// change by themselves, so both are notified here.
    /// </summary>
    [RelayCommand]
    void ClearFilters() { List.ClearFiltersCommand.Execute(null); OnPropertyChanged(nameof(FilterPhone)); OnPropertyChanged(nameof(FilterRole)); }

    /// <summary>Restores a trashed user after confirmation.</summary>
    [RelayCommand]
    async Task Restore(DeletedRowViewModel? row)
    {
        // CanUse is checked again so the command does nothing without access, even if the UI
        // offers it.
        if (row is null || !CanUse) return;
        var ok = await _dialogs.ConfirmAsync(Loc["Trash_Restore"],
            Loc.Format("Trash_ConfirmRestore", row.Name),
            Loc["Trash_Restore"], Loc["Action_Cancel"]);
        if (!ok) return;
        try
        {
            // The success notice is set before the reload, and the catch below also covers a
            // failed reload, whose error message then replaces the success text.
            await _api.RestoreUserAsync(row.Id);
            SetNotice(() => Loc["Msg_Restored"]);
            await List.Reload();
        }
        catch (Exception ex) { SetNotice(() => ApiErrors.Message(ex, Loc)); }
    }

    /// <summary>
    /// Runs the recipe at once for the visible text; passing null clears both the recipe and the
    /// notice.
    /// </summary>
    void SetNotice(Func<string>? f) { _noticeText = f; Notice = f?.Invoke(); }
    [RelayCommand] void DismissNotice() => SetNotice(null);

    void Translate()
    {
        RoleFilters[0].Label = Loc["Filter_Any"];
        RoleFilters[1].Label = Loc["Role_admin"];
        RoleFilters[2].Label = Loc["Role_captain"];
        RoleFilters[3].Label = Loc["Role_player"];
    }

    protected override void OnLanguageChanged()
    {
        Translate();
        // Re-runs the stored recipe, so both success texts and API error messages follow the new
        // language.
        if (_noticeText is not null) Notice = _noticeText();
    }

    public override void Dispose() { List.Dispose(); base.Dispose(); }
}
