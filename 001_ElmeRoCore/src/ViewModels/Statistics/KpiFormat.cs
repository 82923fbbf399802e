namespace ElmeRo.Core.ViewModels.Statistics;

/// <summary>How an indicator's value is rendered.</summary>
public enum KpiFormat
{
    /// <summary>Plain whole number.</summary>
    Count,

    /// <summary>A money amount.</summary>
    Money,
}
