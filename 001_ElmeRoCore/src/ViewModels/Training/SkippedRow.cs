namespace ElmeRo.Core.ViewModels.Training;

/// <summary>Skipped row for display.</summary>
public sealed record SkippedRow(string Name, string Reason);
