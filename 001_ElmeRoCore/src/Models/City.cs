namespace ElmeRo.Core.Models;

/// <summary>City: Id, Name, CountryId? and the optional Country.</summary>
public sealed class City
{
    public int Id { get; set; }

    public string? Name { get; set; }

    /// <summary>
    /// Null when the city carries no country link.
    /// </summary>
    public int? CountryId { get; set; }

    public Country? Country { get; set; }
}
