using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ElmeRo.Core.Api;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Members;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Members;

/// <summary>
/// The membership list. Owns the view segmentation; changing <see cref="View"/> also
/// changes whether search and sort are supported.
/// </summary>
public sealed class PlayerListViewModel : PagedListViewModel<PlayerRowViewModel>
{
    /// <summary>Related data requested with every page of players.</summary>
    public static readonly IReadOnlyList<string> Include = ["subscriptions", "debts", "city"];

    private readonly IMembersApi _api;
    private readonly System.TimeProvider _clock;
    private PlayerView _view;

    public PlayerListViewModel(IMembersApi api, ILocalizer loc, System.TimeProvider clock)
        : base(loc, defaultSort: "-created_at")
    {
        _api = api;
        _clock = clock;
    }

    public PlayerView View
    {
        get => _view;
        set
        {
            // Skipping an unchanged view avoids raising change notifications for View and
            // SupportsQuery when nothing changed.
            if (_view == value)
            {
                return;
            }
            _view = value;
            OnPropertyChanged(nameof(View));
            // SupportsQuery is derived from View, so it must be re-announced whenever View changes
            // or bound search and sort controls go stale.
            OnPropertyChanged(nameof(SupportsQuery));
        }
    }

    /// <summary>
    /// Whether the current view accepts a free-text search or a column sort, so the
    /// affordances can be hidden rather than left to fail.
    /// </summary>
    public bool SupportsQuery => MembersApi.ViewSupportsQuery(View, _api.Flavor);

    /// <summary>
    /// Nothing is sortable when the view rejects queries; card_number is sortable only outside the
    /// V2 flavor.
    /// </summary>
    public override bool IsSortableField(string field) =>
        SupportsQuery && (field is "name" or "phone" or "created_at"
        || field == "card_number" && _api.Flavor != ApiFlavor.V2);

    protected override Task<PageResult<Member>> FetchAsync(ListQuery query, CancellationToken ct)
    {
        // Include is applied on every fetch, so callers cannot drop the related subscriptions,
        // debts and city data.
        query = query with { Include = Include };
        if (SearchTerm.Length > 0)
        {
            // V2 takes the search term under the "search" filter, other flavors under "name"; an
            // empty term adds no filter.
            query = query.WithFilter(_api.Flavor == ApiFlavor.V2 ? "search" : "name", SearchTerm);
        }
        return _api.PlayersAsync(View, query, ct);
    }

    /// <summary>
    /// Today is read on every mapped row, so rows in one page could see different dates across
    /// midnight.
    /// </summary>
    protected override PlayerRowViewModel Map(Member member, int index) =>
        new(member, Loc, PlayerMath.Today(_clock));
}

/// <summary>The deactivated list, shown in its own view.</summary>
public sealed class DeletedPlayersViewModel : PagedListViewModel<DeletedRowViewModel>
{
    private IMembersApi _api;

    /// <summary>
    /// No sort of its own: the trash endpoints already hand rows back newest id first.
    /// </summary>
    public DeletedPlayersViewModel(IMembersApi api, ILocalizer loc) : base(loc, "")
    {
        _api = api;
    }

    protected override Task<PageResult<Member>> FetchAsync(ListQuery query, CancellationToken ct)
    {
        query = SearchTerm.Length > 0
            ? query.WithFilter(_api.Flavor == ApiFlavor.V2 ? "search" : "name", SearchTerm)
            : query;
        return _api.DeletedPlayersAsync(query, ct);
    }

    protected override DeletedRowViewModel Map(Member member, int index) =>
        new(member, Loc);
}
