namespace ElmeRo.Core.ViewModels.Members;

/// <summary>Id + label pair used for lookup lists; displays as its label.</summary>
public sealed record LookupItem(int Id, string Label)
{
    /// <summary>
    /// Overrides the record's generated ToString so pick lists show just the label.
    /// </summary>
    public override string ToString() => Label;
}
