namespace ElmeRo.Core.Finance;

using System;

using ElmeRo.Core.Overview;

/// <summary>Period presets of the Cash page: preset → range (bound days) and back.</summary>
public static class Periods
{
    /// <summary>Preset order of the period menu.</summary>
    public static readonly PeriodPreset[] Presets =
    [
        PeriodPreset.Today, PeriodPreset.Week, PeriodPreset.Month,
        PeriodPreset.LastMonth, PeriodPreset.Year,
    ];

    /// <summary>Preset → its range. <c>Custom</c> falls back to the current month.</summary>
    public static DateRange RangeOf(PeriodPreset preset, DateOnly today) => preset switch
    {
        PeriodPreset.Today => new DateRange(today, today),
        PeriodPreset.Week => ((Func<DateRange>)(() =>
        {
            // .NET Sunday = 0; a week runs Saturday–Friday.
            var saturday = today.AddDays(-(((int)today.DayOfWeek + 1) % 7));
            // Example: Wednesday (3) goes back (3+1)%7 = 4 days to Saturday, so the range is
            // Saturday to Friday.
            return new DateRange(saturday, saturday.AddDays(6));
        }))(),
        PeriodPreset.LastMonth => DateRange.MonthOf(today.AddMonths(-1)),
        PeriodPreset.Year => new DateRange(new DateOnly(today.Year, 1, 1), new DateOnly(today.Year, 12, 31)),
        _ => DateRange.MonthOf(today), // Month / Custom fallback
    };

    /// <summary>Which preset the range matches (otherwise <c>Custom</c>).</summary>
    public static PeriodPreset PresetOf(DateRange range, DateOnly today)
    {
        // Checked in menu order, so the first match wins. On January 1, Today's range can't equal
        // Year's, but on the first of a month Month and Year never clash either, since each preset
        // spans different days.
        foreach (var p in Presets)
        {
            if (RangeOf(p, today) == range) return p;
        }
        // Custom comes back only when no preset gives exactly the same bounds for today.
        return PeriodPreset.Custom;
    }
}
