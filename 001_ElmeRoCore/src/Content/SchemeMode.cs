namespace ElmeRo.Core.Content;

/// <summary>How a Focus scheme's numbers are laid out.</summary>
public enum SchemeMode
{
    /// <summary>The same numbers throughout.</summary>
    Fixed,
    /// <summary>Numbers rise and fall in steps.</summary>
    Pyramid,
}
