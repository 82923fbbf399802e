/*
 * Turns page, size, sort and filters into a flat query-parameter dictionary. Out-of-range paging
 * values are clamped rather than rejected.
 */
using System.Globalization;

namespace ElmeRo.Core.Api;

/// <summary>Page request in the v2 contract vocabulary.</summary>
public sealed record V2Query(
    int Page = 1,
    int PerPage = 25,
    string? Sort = null,
    IReadOnlyDictionary<string, string>? Filters = null)
{
    public const int MaxPerPage = 100;

    public Dictionary<string, string> ToParams()
    {
        // Page 0 gives "1" and PerPage 500 gives "100".
        var p = new Dictionary<string, string>
        {
            ["page"] = Math.Max(1, Page).ToString(CultureInfo.InvariantCulture),
            ["per_page"] = Math.Clamp(PerPage, 1, MaxPerPage).ToString(CultureInfo.InvariantCulture),
        };
        if (!string.IsNullOrEmpty(Sort)) p["sort"] = Sort;
        foreach (var kv in FilterParams(Filters)) p[kv.Key] = kv.Value;
        return p;
    }

    public static Dictionary<string, string> FilterParams(IReadOnlyDictionary<string, string>? filters)
    {
        var params_ = new Dictionary<string, string>();
        if (filters is null) return params_;
        foreach (var (key, value) in filters)
        {
            if (string.IsNullOrWhiteSpace(value)) continue;
            // Blank values are skipped and kept values are trimmed. {"status":" active "} gives
            // filter[status]=active.
            params_["filter[" + key + "]"] = value.Trim();
        }

        return params_;
    }
}
