namespace ElmeRo.Core.Models;

/// <summary>A user's role: Id, Name.</summary>
public sealed class Rule
{
    /// <summary>
    /// Numeric role id, matched by User.RuleId.
    /// </summary>
    public int Id { get; set; }

    public string? Name { get; set; }
}
