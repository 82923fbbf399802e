/*
 * Gym data shapes: a profile holding a city id plus an optional nested city, and coordinates kept
 * as strings. Every property of GymAddress and GymContact is marked Never, so nulls are still
 * written, overriding any serializer-wide setting that drops them.
 */
using System.Text.Json.Serialization;

namespace ElmeRo.Core.Models;

public sealed class GymProfile
{
    public int? Id { get; set; }
    public string? Uuid { get; set; }
    public string? Name { get; set; }
    public string? LogoUrl { get; set; }
    public int? CityId { get; set; }
    public CityRef? City { get; set; }
    public string? Gender { get; set; }
    /// <summary>
    /// Stored as strings here, unlike MyGymUpdate, whose coordinates are doubles.
    /// </summary>
    public string? Lat { get; set; }
    public string? Long { get; set; }
}

public sealed class CityRef
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

public sealed class GymAddress
{
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? Ar { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? En { get; set; }
}

public sealed class GymContact
{
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? Phone { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public GymAddress? Address { get; set; }
}
