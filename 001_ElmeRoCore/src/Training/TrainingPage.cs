using ElmeRo.Core.Models;

namespace ElmeRo.Core.Training;

/// <summary>One page of a training list, from either flavor's envelope.</summary>
public sealed record TrainingPage<T>(IReadOnlyList<T> Items, int Page, int LastPage, int Total, int PerPage);

public static class TrainingPages
{
    /// <summary>The legacy flat envelope, with the paging rules of <see cref="PageOf{T}.FromLegacy"/>.</summary>
    public static TrainingPage<T> ToPage<T>(this Paginated<T> p)
    {
        var page = PageOf<T>.FromLegacy(p);
        return new(page.Rows, page.Page, page.LastPage, page.Total, page.PerPage);
    }

    /// <summary>
    /// The v2 {data, meta} envelope; without meta the rows are the whole list (page 1 of 1).
    /// </summary>
    public static TrainingPage<T> ToPage<T>(this V2List<T> l) =>
        new(l.Data, Math.Max(1, l.Meta?.CurrentPage ?? 1), Math.Max(1, l.Meta?.LastPage ?? 1),
            l.Meta?.Total ?? l.Data.Count, l.Meta?.PerPage ?? l.Data.Count);
}
