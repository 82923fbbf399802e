namespace ElmeRo.Core.ViewModels.Statistics;

/// <summary>The direction arrow beside an <see cref="IndicatorDelta"/>.</summary>
public enum DeltaTrend
{
    /// <summary>No change.</summary>
    Flat,

    /// <summary>Rose since the previous window.</summary>
    Up,

    /// <summary>Fell since the previous window.</summary>
    Down,
}
