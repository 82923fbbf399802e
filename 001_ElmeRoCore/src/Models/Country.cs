/*
 * Holds a country's numeric id and optional name, which City references through its Country
 * property.
 */
namespace ElmeRo.Core.Models;

/// <summary>Country: Id, Name.</summary>
public sealed class Country
{
    public int Id { get; set; }

    public string? Name { get; set; }
}
