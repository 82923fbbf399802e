namespace ElmeRo.Core.Platform;

/// <summary>
/// A screen that receives an argument after construction rather than at it.
/// </summary>
public interface IAcceptsArgument
{
    /// <summary>Receives the argument the screen was opened with.</summary>
    void Apply(object argument);
}
