namespace ElmeRo.Core.Models;

/// <summary>
/// A user with its role, gym and city relations.
/// </summary>
public sealed class User
{
    public int Id { get; set; }

    public string? Name { get; set; }

    public string? Phone { get; set; }

    public string? Gender { get; set; }

    public int? RuleId { get; set; }

    /// <summary>
    /// A string, unlike the integer Gym.Id.
    /// </summary>
    public string? GymId { get; set; }

    public int? CityId { get; set; }

    /// <summary>
    /// Account status as a boolean flag.
    /// </summary>
    public bool Status { get; set; }

    /// <summary>Image url or ''</summary>
    public string? ImageUrl { get; set; }

    /// <summary>
    /// Kept as the raw server string; no date parsing happens here.
    /// </summary>
    public string? CreatedAt { get; set; }

    // Eager-loaded relations — nullable when not loaded.
    public Rule? Rule { get; set; }

    public Gym? Gym { get; set; }

    public City? City { get; set; }

    /// <summary>A shallow copy of this user.</summary>
    public User Copy() => (User)MemberwiseClone();
}
