/*
 * Holds list paging, sort, filter and include settings as an immutable record: the With methods
 * return copies holding a new dictionary, and ToQuery turns the settings into query-string pairs
 * for the given API flavor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ElmeRo.Core.Api;

/// <summary>List request: page/per_page, sort, filters, includes and extra params.</summary>
public sealed record ListQuery
{
    public int Page { get; init; } = 1;
    public int PerPage { get; init; } = 25;
    public string? Sort { get; init; }
    public IReadOnlyDictionary<string, string> Filters { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<string> Include { get; init; } = Array.Empty<string>();

    /// <summary>Free-form extra params, added to the query as they are.</summary>
    public IReadOnlyDictionary<string, string> Params { get; init; } = new Dictionary<string, string>();

    public ListQuery WithFilter(string field, string? value)
    {
        var d = new Dictionary<string, string>(Filters);
        // A null or blank value removes the filter; otherwise it is stored trimmed, so " paid "
        // becomes "paid".
        if (string.IsNullOrWhiteSpace(value)) d.Remove(field); else d[field] = value.Trim();
        return this with { Filters = d };
    }

    public ListQuery WithParams(IReadOnlyDictionary<string, string> extra)
    {
        var d = new Dictionary<string, string>(Params);
        // Keys already present are overwritten by the incoming values.
        foreach (var (k, v) in extra) d[k] = v;
        return this with { Params = d };
    }

    public Dictionary<string, string> ToQuery(ApiFlavor flavor)
    {
        var q = new Dictionary<string, string>();
        // V2 sends per_page clamped to 1..V2Query.MaxPerPage; other flavors send take with a floor
        // of 1, so PerPage 0 becomes "1".
        if (flavor == ApiFlavor.V2)
            q["per_page"] = Math.Clamp(PerPage, 1, V2Query.MaxPerPage)
                .ToString(CultureInfo.InvariantCulture);
        else
            q["take"] = Math.Max(PerPage, 1).ToString(CultureInfo.InvariantCulture);
        q["page"] = Math.Max(Page, 1).ToString(CultureInfo.InvariantCulture);
        if (!string.IsNullOrEmpty(Sort)) q["sort"] = Sort!;
        if (Include.Count > 0) q["include"] = string.Join(",", Include);
        foreach (var (k, v) in Filters) q[$"filter[{k}]"] = v;
        // Params are written last, so one named "page" or "sort" overrides the value set above.
        foreach (var (k, v) in Params) q[k] = v;
        return q;
    }
}
