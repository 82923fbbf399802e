/*
 * Describes a paged list response: Data holds one page of items, and Meta, when present, holds the
 * page numbers and the total count.
 */
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Statistics;

public sealed class ListMeta
{
    public int CurrentPage { get; set; }
    public int PerPage { get; set; }
    public int Total { get; set; }
    public int LastPage { get; set; }
}

public sealed class ListEnvelope<T>
{
    public ListMeta? Meta { get; set; }
    public List<T> Data { get; set; } = new();
}
