/*
 * Holds a table as column headers plus rows of nullable cell values.
 */
namespace ElmeRo.Core.ViewModels.Statistics;

public sealed record CsvTable(IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<object?>> Rows);
