using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.Statistics;

/// <summary>Local-calendar date helpers for the statistics filters.</summary>
public static class StatsDates
{
    public static readonly IReadOnlyList<PresetKey> Presets =
        [PresetKey.Today, PresetKey.Last7Days, PresetKey.Last30Days, PresetKey.ThisMonth, PresetKey.LastMonth, PresetKey.Year];

    public static string WebKey(PresetKey p) => p switch
    {
        PresetKey.Today => "today",
        PresetKey.Last7Days => "7d",
        PresetKey.Last30Days => "30d",
        PresetKey.ThisMonth => "thisMonth",
        PresetKey.LastMonth => "lastMonth",
        PresetKey.Year => "year",
        _ => "custom",
    };

    private const string Fmt = "yyyy-MM-dd";
    public static string Text(DateOnly d) => d.ToString(Fmt, CultureInfo.InvariantCulture);

    public static DateOnly Parse(string s) =>
        DateOnly.ParseExact(s, Fmt, CultureInfo.InvariantCulture);

    /// <summary>Preset → inclusive day range, ending no later than today.</summary>
    public static DateRange PresetRange(PresetKey preset, DateOnly today) => preset switch
    {
        PresetKey.Today => new DateRange(today, today),
        PresetKey.Last7Days => new DateRange(today.AddDays(-6), today),
        PresetKey.Last30Days => new DateRange(today.AddDays(-29), today),
        PresetKey.ThisMonth => new DateRange(new DateOnly(today.Year, today.Month, 1), today),
        PresetKey.LastMonth => DateRange.MonthOf(new DateOnly(today.Year, today.Month, 1).AddMonths(-1)),
        PresetKey.Year => new DateRange(new DateOnly(today.Year, 1, 1), today),
        _ => new DateRange(today.AddDays(-29), today),
    };

    /// <summary>
    /// Both ends are inclusive, so a single day counts as 1.
    /// </summary>
    public static int RangeDays(DateRange r) => r.To.DayNumber - r.From.DayNumber + 1;

    /// <summary>The immediately preceding range of equal length (for the delta comparison).</summary>
    public static DateRange PreviousRange(DateRange r)
    {
        var span = RangeDays(r);
        var prevTo = r.From.AddDays(-1);
        // For a 7-day range starting on the 8th, the previous range is the 1st through the 7th.
        return new DateRange(prevTo.AddDays(-(span - 1)), prevTo);
    }

    /// <summary>`auto` granularity: ≤45d → day, ≤366d → week, else month.</summary>
    public static Granularity AutoGranularity(DateRange r)
    {
        var days = RangeDays(r);
        // 45 days keeps about a month and a half of daily points; 366 lets a full leap year stay
        // weekly.
        return days <= 45 ? Granularity.Day : days <= 366 ? Granularity.Week : Granularity.Month;
    }

    public static StatsFilters DefaultFilters(DateOnly today) => new(
        PresetKey.Last30Days, PresetRange(PresetKey.Last30Days, today), GroupBy.Auto, true);

    public static StatsParams ToParams(StatsFilters f)
    {
        // Normalizing first means auto granularity and the query both see the ordered range.
        var normalized = f.Range.Normalized();
        var gran = f.GroupBy switch
        {
            GroupBy.Day => Granularity.Day,
            GroupBy.Week => Granularity.Week,
            GroupBy.Month => Granularity.Month,
            _ => AutoGranularity(normalized),
        };
        return new StatsParams(normalized, gran, f.Compare);
    }

    /// <summary>Percent change current vs previous, one decimal, halves rounded toward +∞;
    /// p=0,c≠0 → null; p=0,c=0 → 0.</summary>
    public static decimal? DeltaPct(decimal? current, decimal? previous)
    {
        // A missing side on either period gives null, so the caller shows no delta rather than a
        // made-up one.
        if (current is not { } c || previous is not { } p) return null;
        // With no previous value a percentage is undefined; zero-to-zero counts as no change.
        if (p == 0) return c == 0 ? 0m : (decimal?)null;
        // Scaling by 1000 before rounding and dividing by 10 keeps one decimal: c=115, p=100 gives
        // 150 → 15.0; c=50, p=-100 divides by 100, not -100, so the change stays positive at
        // 150.0.
        return JsRound(((c - p) / Math.Abs(p)) * 1000m) / 10m;
    }

    /// <summary>JS `Math.round` (half toward +∞).</summary>
    public static decimal JsRound(decimal v) => Math.Floor(v + 0.5m);

    /// <summary>Blank or non-date → null. A leading YYYY-MM-DD (alone or followed by a space) is taken
    /// as-is; any other instant is converted to the given zone (local by default).</summary>
    public static string? DateOf(string? value, TimeZoneInfo? zone = null)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        // A date-only or "date time" value is cut to its day without any zone shift, so a stored
        // local day never moves to the neighbouring day.
        if (trimmed.Length >= 10 && IsYmd(trimmed.AsSpan(0, 10))
            && (trimmed.Length == 10 || trimmed[10] == ' '))
            return trimmed[..10];
        // Values with no offset are read as local time before conversion; anything unparsable
        // falls through to null.
        if (DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dto))
            return TimeZoneInfo.ConvertTime(dto, zone ?? TimeZoneInfo.Local).ToString(Fmt, CultureInfo.InvariantCulture);
        return null;
    }

    private static bool IsYmd(ReadOnlySpan<char> s) =>
        s.Length == 10 && s[4] == '-' && s[7] == '-'
        && char.IsAsciiDigit(s[0]) && char.IsAsciiDigit(s[1]) && char.IsAsciiDigit(s[2]) && char.IsAsciiDigit(s[3])
        && char.IsAsciiDigit(s[5]) && char.IsAsciiDigit(s[6]) && char.IsAsciiDigit(s[8]) && char.IsAsciiDigit(s[9]);

    /// <summary>
    /// Plain ordinal comparison works because yyyy-MM-dd text sorts in calendar order; a null day
    /// is never in range.
    /// </summary>
    public static bool InRange(string? day, DateRange r) =>
        day != null && string.CompareOrdinal(day, r.FromText) >= 0 && string.CompareOrdinal(day, r.ToText) <= 0;

    /// <summary>Bucket START for a granularity (Monday-anchored week).</summary>
    public static DateOnly BucketStart(DateOnly day, Granularity g) => g switch
    {
        Granularity.Day => day,
        Granularity.Week => day.AddDays(-(((int)day.DayOfWeek + 6) % 7)),
        _ => new DateOnly(day.Year, day.Month, 1),
    };

    /// <summary>Bucket END (last day of the bucket); week/month buckets never extend past the range end.</summary>
    public static DateOnly BucketEnd(DateOnly start, Granularity g, DateOnly max) => g switch
    {
        Granularity.Week => start.AddDays(6) > max ? max : start.AddDays(6),
        Granularity.Month =>
            new DateOnly(start.Year, start.Month, 1).AddMonths(1).AddDays(-1) > max
                ? max
                : new DateOnly(start.Year, start.Month, 1).AddMonths(1).AddDays(-1),
        _ => start,
    };

    /// <summary>Bucket starts covering a date range, capped at 1000 buckets.</summary>
    public static IReadOnlyList<DateOnly> BucketsOf(DateRange r, Granularity g)
    {
        var list = new List<DateOnly>();
        // The 1000 cap bounds the loop for very long ranges at day granularity, so the last
        // buckets of such a range are dropped.
        for (var b = BucketStart(r.From, g); b <= r.To && list.Count < 1000;
             b = g == Granularity.Week ? b.AddDays(7) : g == Granularity.Month ? b.AddMonths(1) : b.AddDays(1))
            list.Add(b);
        return list;
    }

    /// <summary>Each bucket's [start, end] clamped to the range, paired with its text key.</summary>
    public static IReadOnlyList<(string Key, DateRange Range)> BucketRanges(DateRange r, Granularity g) =>
        BucketsOf(r, g)
            .Select(start => (Text(start), new DateRange(start < r.From ? r.From : start, BucketEnd(start, g, r.To))))
            .ToList();

    /// <summary>YYYY-MM month prefixes covering the range (at most 120).</summary>
    public static IReadOnlyList<string> MonthPrefixes(DateOnly from, DateOnly to)
    {
        var list = new List<string>();
        // Month starts are compared so a partial last month is still included; the 120 cap limits
        // the list to ten years.
        for (var m = new DateOnly(from.Year, from.Month, 1); m <= new DateOnly(to.Year, to.Month, 1) && list.Count < 120; m = m.AddMonths(1))
            list.Add(m.ToString("yyyy-MM", CultureInfo.InvariantCulture));
        return list;
    }

    /// <summary>Compact axis label (`MM/DD`, `YYYY/MM`); an unparsable bucket is returned as-is.</summary>
    public static string BucketLabel(string bucket, Granularity g)
    {
        // any YYYY-MM-DD prefix
        if (!DateOnly.TryParseExact(bucket.Length >= 10 ? bucket[..10] : bucket, Fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return bucket;
        return g == Granularity.Month ? d.ToString("yyyy/MM", CultureInfo.InvariantCulture) : d.ToString("MM/dd", CultureInfo.InvariantCulture);
    }

    /// <summary>A date value in slash form (`YYYY/MM/DD`), or `dash` when it holds no date.</summary>
    public static string DisplayDate(string? value, string dash = "—")
    {
        var day = DateOf(value);
        return day is { } d ? d.Replace('-', '/') : dash;
    }
}

public static class StatsCsv
{
    /// <summary>RFC-4180-ish escape — quote when the cell has , " CR LF.</summary>
    public static string Escape(object? v)
    {
        // Numbers and other formattable values use the invariant culture so the decimal separator
        // is never a comma that would split the cell.
        string raw = v switch
        {
            null => "",
            decimal d => d.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString(CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString() ?? "",
        };
        // Quote only when needed; embedded quotes are doubled inside the quoted cell.
        return raw.IndexOfAny(new[] { '"', ',', '\n', '\r' }) < 0
            ? raw
            : "\"" + raw.Replace("\"", "\"\"") + "\"";
    }

    public static string ToCsv(IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<object?>> rows)
    {
        // The leading byte-order mark lets spreadsheet programs detect UTF-8.
        var sb = new StringBuilder("\uFEFF");
        sb.Append(string.Join(",", headers.Select(Escape))).Append("\r\n");
        foreach (var row in rows) sb.Append(string.Join(",", row.Select(Escape))).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>UTF-8 bytes.</summary>
    public static byte[] ToBytes(string csv) => new UTF8Encoding(false).GetBytes(csv);

    public static string FileName(string section, DateRange r, string ext = "csv") =>
        $"statistics-{section}-{r.FromText}_{r.ToText}.{ext}";
}

/// <summary>Statistics filter state.</summary>
public sealed record StatsFilters(PresetKey Preset, DateRange Range, GroupBy GroupBy, bool Compare);

/// <summary>Query arguments for a statistics read, built from the filters.</summary>
public sealed record StatsParams(DateRange Range, Granularity Granularity, bool Compare)
{
    public string From => Range.FromText;
    public string To => Range.ToText;

    public Dictionary<string, string> ToQuery()
    {
        // Granularity goes out as its lowercased enum name, e.g. "week".
        var q = new Dictionary<string, string> { ["from"] = From, ["to"] = To, ["granularity"] = Granularity.ToString().ToLowerInvariant() };
        // The compare key is sent only when comparison is on.
        if (Compare) q["compare"] = "previous";
        return q;
    }
}
