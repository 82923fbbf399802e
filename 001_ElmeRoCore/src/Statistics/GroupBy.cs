namespace ElmeRo.Core.Statistics;

/// <summary>How a statistics request asks for its series to be grouped.</summary>
public enum GroupBy
{
    /// <summary>Derived from the selected window.</summary>
    Auto,

    /// <summary>One cell per day.</summary>
    Day,

    /// <summary>One cell per week.</summary>
    Week,

    /// <summary>One cell per calendar month.</summary>
    Month,
}
