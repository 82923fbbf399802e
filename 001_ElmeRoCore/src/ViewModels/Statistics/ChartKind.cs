namespace ElmeRo.Core.ViewModels.Statistics;

/// <summary>Which kind of chart a <see cref="ChartViewModel"/> draws.</summary>
public enum ChartKind
{
    /// <summary>Stacked areas.</summary>
    StackedArea,

    /// <summary>Stacked columns.</summary>
    StackedColumns,

    /// <summary>Lines.</summary>
    Lines,
}
