namespace ElmeRo.Core.ViewModels.Training;

/// <summary>One label/value line of the course detail header.</summary>
public sealed record InfoItem(string Label, string Value);
