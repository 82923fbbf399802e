/*
 * Two paged list views over the members API, one for active staff and one for soft-deleted staff.
 * Each turns a non-empty search term into a filter, fetches a page, then maps each member to a
 * row. Access is read through a delegate at mapping time, and every action flag needs both a named
 * permission and RoleRules.MayManage on that member.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Members;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Members;

/// <summary>Paged, searchable list of active staff.</summary>
public sealed class StaffListViewModel : PagedListViewModel<StaffRowViewModel>
{
    private readonly IMembersApi api;
    private readonly Func<Access> access;
    private readonly Func<int?> selfId;

    public StaffListViewModel(IMembersApi api, ILocalizer loc, Func<Access> access, Func<int?> selfId)
        : base(loc, "-created_at")
    {
        this.api = api;
        this.access = access;
        this.selfId = selfId;
    }

    protected override Task<PageResult<Member>> FetchAsync(ListQuery query, CancellationToken ct)
    {
        // V2 takes the term under "search", other flavors under "name"; an empty term leaves the
        // query unchanged.
        var q = SearchTerm.Length > 0
            ? query.WithFilter(api.Flavor == ApiFlavor.V2 ? "search" : "name", SearchTerm)
            : query;
        return api.StaffAsync(q, ct);
    }

    public override bool IsSortableField(string field)
        => field is "name" or "created_at" || (field == "rule_id" && api.Flavor != ApiFlavor.V2);

    protected override StaffRowViewModel Map(Member member, int index)
    {
        // Read once so both flags below share one access snapshot.
        var a = access();
        var manages = RoleRules.MayManage(member, a);
        return new StaffRowViewModel(
            member,
            ((Page - 1) * PageSize) + index + 1,
            Loc,
            isSelf: member.Id == selfId(),
            canUpdate: a.Can("update staff") && manages,
            canDelete: a.Can("delete staff") && manages);
    }
}

/// <summary>
/// Soft-deleted staff; rows may be restored.
/// </summary>
public sealed class DeletedStaffViewModel : PagedListViewModel<DeletedRowViewModel>
{
    private readonly IMembersApi api;
    private readonly Func<Access> access;

    /// <summary>
    /// No sort of its own: the trash endpoints already hand rows back newest id first.
    /// </summary>
    public DeletedStaffViewModel(IMembersApi api, ILocalizer loc, Func<Access> access) : base(loc, "")
    {
        this.api = api;
        this.access = access;
    }

    protected override Task<PageResult<Member>> FetchAsync(ListQuery query, CancellationToken ct)
    {
        // Same flavor-dependent search key as the active list.
        var q = SearchTerm.Length > 0
            ? query.WithFilter(api.Flavor == ApiFlavor.V2 ? "search" : "name", SearchTerm)
            : query;
        return api.DeletedStaffAsync(q, ct);
    }

    protected override DeletedRowViewModel Map(Member member, int index)
    {
        var a = access();
        return new DeletedRowViewModel(member, Loc)
        {
            CanRestore = a.Can("restore staff") && RoleRules.MayManage(member, a),
        };
    }
}
