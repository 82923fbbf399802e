namespace ElmeRo.Core.Models;

/// <summary>Card/player/staff reference in billing rows — id + name + phone + image_url.</summary>
public sealed class UserRef
{
    public int Id { get; set; }

    public string? Name { get; set; }

    public string? Phone { get; set; }

    public string? ImageUrl { get; set; }
}

/// <summary>Subscription: Id, IsActive, IsSms, IsWhatsapp, PlayerId?, CardId?,
/// GymId, StartDate, ExpairDate, NumberOfDays?, NumberOfDaysLeft?, CreatedAt,
/// plus the player and card.</summary>
public sealed class Subscription
{
    public int Id { get; set; }

    public bool IsActive { get; set; }

    public bool IsSms { get; set; }

    public bool IsWhatsapp { get; set; }

    public int? PlayerId { get; set; }

    public int? CardId { get; set; }

    /// <summary>
    /// A string, like User.GymId.
    /// </summary>
    public string? GymId { get; set; }

    public string? StartDate { get; set; }

    /// <summary>
    /// The name matches the field as it arrives; renaming it would break binding to that field.
    /// </summary>
    public string? ExpairDate { get; set; }

    public int? NumberOfDays { get; set; }

    /// <summary>
    /// Nullable, as the server may omit it.
    /// </summary>
    public int? NumberOfDaysLeft { get; set; }

    public string? CreatedAt { get; set; }

    public UserRef? Player { get; set; }

    public Card? Card { get; set; }
}

/// <summary>
/// One row of the expired-players feed: the player, then their
/// subscriptions.
/// </summary>
public sealed class ExpiredPlayer
{
    public int Id { get; set; }

    public string? Name { get; set; }

    public string? Phone { get; set; }

    /// <summary>upload url or ''</summary>
    public string? ImageUrl { get; set; }

    /// <summary>
    /// Null when the feed omits the list, separately from an empty list.
    /// </summary>
    public List<Subscription>? Subscriptions { get; set; }
}

/// <summary>Legacy gym-subscription row with its card.</summary>
public sealed class LegacyGymSubscription
{
    public int Id { get; set; }

    public bool IsActive { get; set; }

    public bool IsSms { get; set; }

    public bool IsWhatsapp { get; set; }

    public string? StartDate { get; set; }

    public string? ExpairDate { get; set; }

    public int? CardId { get; set; }

    public Card? Card { get; set; }
}
