namespace ElmeRo.Core.Models;

// Admin list envelopes: the legacy flat one and the v2 {data, meta} one.

/// <summary>Legacy flat (data, total) envelope; from/to null when empty.</summary>
public sealed class Paginated<T>
{
    /// <summary>
    /// Starts empty so a reply without data still gives a usable list.
    /// </summary>
    public List<T> Data { get; set; } = new();

    public int CurrentPage { get; set; }

    /// <summary>
    /// From and To are null when the page has no rows.
    /// </summary>
    public int? From { get; set; }

    public int? To { get; set; }

    public int LastPage { get; set; }

    public int PerPage { get; set; }

    public int Total { get; set; }
}

/// <summary>v2 list meta: the 4 paging fields plus an optional per-feature
/// summary.</summary>
public sealed class V2Meta<TSummary> where TSummary : class
{
    public int CurrentPage { get; set; }

    public int PerPage { get; set; }

    public int Total { get; set; }

    public int LastPage { get; set; }

    /// <summary>
    /// Null on lists that carry no summary; NoSummary fills the type slot for those.
    /// </summary>
    public TSummary? Summary { get; set; }
}

/// <summary>
/// v2 {data, meta}. meta is null on the unpaginated v2 lists.
/// </summary>
public sealed class V2List<T, TSummary> where TSummary : class
{
    public List<T> Data { get; set; } = new();

    /// <summary>
    /// Null on unpaginated v2 lists; FromV2 then derives the paging values from the rows.
    /// </summary>
    public V2Meta<TSummary>? Meta { get; set; }
}

/// <summary>The no-summary shape, for lists that carry no summary.</summary>
public sealed class NoSummary;

/// <summary>v2 single {data}.</summary>
public sealed class V2Item<T>
{
    public T? Data { get; set; }
}

/// <summary>
/// The one pagination shape every list screen consumes: both the legacy flat
/// envelope and the v2 {data,meta} envelope map into it.
/// </summary>
public sealed record PageOf<T>(IReadOnlyList<T> Rows, int Page, int PerPage, int Total, int LastPage)
{
    /// <summary>Legacy flat envelope: per_page/total verbatim; page/lastPage
    /// floored at 1.</summary>
    public static PageOf<T> FromLegacy(Paginated<T> p) => new(
        p.Data, Math.Max(1, p.CurrentPage), p.PerPage, p.Total, Math.Max(1, p.LastPage));

    /// <summary>
    /// v2 {data,meta}: page clamps at 1; a missing or non-positive perPage
    /// falls back to the row count (at least 1), a missing total to the row
    /// count, and a missing or non-positive lastPage is computed from
    /// total/perPage (at least 1).
    /// </summary>
    public static PageOf<T> FromV2<TSummary>(V2List<T, TSummary> l) where TSummary : class
    {
        // Zero or negative perPage is replaced because it divides below. Example: no meta and 0
        // rows gives perPage 1.
        var perPage = l.Meta?.PerPage is > 0 and var pp ? pp : Math.Max(1, l.Data.Count);
        // A present total is used even when it is 0.
        var total = l.Meta?.Total ?? l.Data.Count;
        // Example: total 45, perPage 20, lastPage 0 gives ceil(2.25) = 3; total 0 gives 1.
        var lastPage = l.Meta?.LastPage is > 0 and var lp
            ? lp
            : Math.Max(1, (int)Math.Ceiling(total / (double)perPage));
        // A missing or zero current page becomes page 1.
        return new PageOf<T>(
            l.Data,
            Math.Max(1, l.Meta?.CurrentPage ?? 1),
            perPage,
            total,
            lastPage);
    }
}
