namespace ElmeRo.Core.Statistics;

/// <summary>
/// The x-axis cell width of a chart series.
/// </summary>
public enum Granularity
{
    /// <summary>One cell per day.</summary>
    Day,

    /// <summary>One cell per week.</summary>
    Week,

    /// <summary>One cell per calendar month.</summary>
    Month,
}
