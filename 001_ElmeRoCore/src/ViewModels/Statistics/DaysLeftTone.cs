namespace ElmeRo.Core.ViewModels.Statistics;

/// <summary>The preset colour of a days-left pill.</summary>
public enum DaysLeftTone
{
    /// <summary>Red.</summary>
    Red,

    /// <summary>Orange.</summary>
    Orange,

    /// <summary>Yellow.</summary>
    Yellow,
}
