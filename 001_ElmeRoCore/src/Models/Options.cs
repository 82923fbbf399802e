namespace ElmeRo.Core.Models;

// Form-picker options.

/// <summary>Player form option: id, name, phone, image_url?.</summary>
public sealed class PlayerOption
{
    public int Id { get; set; }

    public string? Name { get; set; }

    public string? Phone { get; set; }

    /// <summary>
    /// Optional, unlike the other fields.
    /// </summary>
    public string? ImageUrl { get; set; }
}

/// <summary>Card form option: id, name, price, days.</summary>
public sealed class CardOption
{
    public int Id { get; set; }

    public string? Name { get; set; }

    /// <summary>
    /// Price and Days are nullable; forms must handle a card that has neither.
    /// </summary>
    public decimal? Price { get; set; }

    public int? Days { get; set; }
}
