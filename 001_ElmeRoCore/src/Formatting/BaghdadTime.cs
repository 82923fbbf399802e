using ElmeRo.Core.Localization;

namespace ElmeRo.Core.Formatting;

/// <summary>
/// Gym wall time is Baghdad — UTC+3 with no daylight saving since 2008, so a fixed offset is
/// exact and needs no time-zone database.
/// The backend sends Baghdad wall times without an offset, so anything already Baghdad-named
/// is shown verbatim rather than round-tripped through UTC.
/// </summary>
public static class BaghdadTime
{
    public static readonly TimeSpan Offset = TimeSpan.FromHours(3);

    /// <summary>An offset-less value is Baghdad already; one with an offset is converted.</summary>
    public static DateTimeOffset? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Trim();
        // RoundtripKind keeps a value with no offset as Unspecified, which is what marks it as
        // already in Baghdad time.
        if (!DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
            return null;
        // A value such as "10:00" with no offset is taken as Baghdad wall time and is never
        // shifted.
        if (dt.Kind == DateTimeKind.Unspecified) return new DateTimeOffset(dt, Offset);
        // The text is parsed again to keep its own offset. For example, 07:00Z becomes 10:00 in
        // Baghdad.
        return DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var offset)
            ? offset.ToOffset(Offset)
            : new DateTimeOffset(dt.ToUniversalTime()).ToOffset(Offset);
    }

    /// <summary>Baghdad wall time for an absolute instant.</summary>
    public static DateTimeOffset InBaghdad(DateTimeOffset instant) => instant.ToOffset(Offset);

    public static string DateTimeText(string? value, bool withSeconds = false)
        => Parse(value) is { } t
            ? t.ToString(withSeconds ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : "—";

    public static string DateText(string? value)
        => Parse(value) is { } t ? t.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "—";

    public static string TimeText(string? value)
        => Parse(value) is { } t ? t.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "—";

    /// <summary>The calendar day an instant falls on in Baghdad.</summary>
    public static string Day(DateTimeOffset instant)
        => InBaghdad(instant).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A plan date with no clock time — already a Baghdad day.</summary>
    public static string Day(DateTime date)
        => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>How long ago or ahead a value is — collapses a long count to one readable figure.</summary>
    public static string Relative(string? value, ILocalizer loc, DateTimeOffset now)
    {
        if (Parse(value) is not { } t) return "—";
        // The absolute value makes past and future read the same, with the same rounding.
        var seconds = Math.Abs((now - t).TotalSeconds);
        if (seconds < 45) return loc["Rel_Now"];
        if (seconds < 3600) return loc.Format("Rel_Minutes", Math.Max(1, (int)Math.Round(seconds / 60)));
        // Math.Round can reach the next unit's boundary here. For example, 3599 seconds reads as
        // 60 minutes, and 86399 seconds reads as 24 hours.
        if (seconds < 86_400) return loc.Format("Rel_Hours", (int)Math.Round(seconds / 3600));
        if (seconds < 30 * 86_400) return loc.Format("Rel_Days", (int)Math.Round(seconds / 86_400));
        // A month counts as 30 days and a year as 365. Rounding is to even, so 45 days gives 1.5,
        // which rounds to 2 months.
        if (seconds < 365 * 86_400) return loc.Format("Rel_Months", (int)Math.Round(seconds / (30 * 86_400)));
        return loc.Format("Rel_Years", (int)Math.Round(seconds / (365 * 86_400)));
    }
}
