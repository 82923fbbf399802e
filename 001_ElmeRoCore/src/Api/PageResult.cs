using ElmeRo.Core.Models;

namespace ElmeRo.Core.Api;

/// <summary>A single page of Captain data, normalised across API versions.</summary>
public sealed record PageResult<T>(
    IReadOnlyList<T> Items,
    int Page,
    int PerPage,
    int Total,
    int LastPage)
{
    /// <summary>An empty result used before the first page has loaded.</summary>
    public static PageResult<T> Empty { get; } = new([], 1, 25, 0, 1);

    /// <summary>First row number on this page (1-based).</summary>
    public int From => Items.Count == 0 ? 0 : (Page - 1) * PerPage + 1;

    /// <summary>Last row number on this page (1-based, inclusive).</summary>
    public int To => Items.Count == 0 ? 0 : From + Items.Count - 1;

    /// <summary>Build a result from the raw JSON body of a paginated response,
    /// taking care of the v1 vs v2 shape difference.</summary>
    public static PageResult<T> Parse(string json, ApiFlavor flavor)
    {
        // Anything other than V2 is read with the legacy shape, so a new flavor falls through to
        // v1 parsing unless it gets its own branch here.
        if (flavor == ApiFlavor.V2)
        {
            // A null body such as the JSON literal null yields an empty page rather than throwing.
            var page = System.Text.Json.JsonSerializer.Deserialize<V2Page<T>>(json, ApiJson.Options) ?? new V2Page<T>();
            var rows = page.Data ?? [];
            var meta = page.Meta ?? new V2Meta();
            // PerPage falls back to the row count, and to at least 1, so From never multiplies by
            // zero. For example, 10 rows with no per_page gives 10.
            var perPage = meta.PerPage is > 0 ? meta.PerPage.Value : Math.Max(rows.Count, 1);
            // Missing or non-positive page and last page clamp to 1, and a missing total becomes
            // the row count.
            return new PageResult<T>(
                rows,
                meta.CurrentPage is > 0 ? meta.CurrentPage.Value : 1,
                perPage,
                meta.Total ?? rows.Count,
                meta.LastPage is > 0 ? meta.LastPage.Value : 1);
        }

        // Unlike v2, the legacy Total is passed through as it stands, with no fallback to the row
        // count.
        var legacy = System.Text.Json.JsonSerializer.Deserialize<Paginated<T>>(json, ApiJson.Options) ?? new Paginated<T>();
        return new PageResult<T>(
            legacy.Data,
            Math.Max(legacy.CurrentPage, 1),
            legacy.PerPage > 0 ? legacy.PerPage : Math.Max(legacy.Data.Count, 1),
            legacy.Total,
            Math.Max(legacy.LastPage, 1));
    }

    private sealed class V2Page<TRow>
    {
        public List<TRow>? Data { get; set; }
        public V2Meta? Meta { get; set; }
    }

    private sealed class V2Meta
    {
        public int? CurrentPage { get; set; }
        public int? PerPage { get; set; }
        public int? Total { get; set; }
        public int? LastPage { get; set; }
    }
}
