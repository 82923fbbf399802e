namespace ElmeRo.Core.ViewModels.Statistics;

/// <summary>How an <see cref="IndicatorDelta"/> colours itself.</summary>
public enum DeltaTone
{
    /// <summary>No judgement; shown as-is.</summary>
    Neutral,

    /// <summary>Moved in the favourable direction.</summary>
    Good,

    /// <summary>Moved in the unfavourable direction.</summary>
    Bad,
}
