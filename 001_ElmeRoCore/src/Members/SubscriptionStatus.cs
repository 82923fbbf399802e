namespace ElmeRo.Core.Members;

/// <summary>Where a membership sits relative to today.</summary>
public enum SubscriptionStatus
{
    /// <summary>End date is in the future.</summary>
    Active,

    /// <summary>End date is today.</summary>
    EndsToday,

    /// <summary>End date has passed.</summary>
    Expired,

    /// <summary>No membership to render a status for.</summary>
    None,
}
