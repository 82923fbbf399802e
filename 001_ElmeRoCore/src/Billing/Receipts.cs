namespace ElmeRo.Core.Billing;

/// <summary>
/// Which paper the gym prints on.
/// </summary>
public enum PaperKind
{
    /// <summary>Thermal till paper, 80mm wide.</summary>
    Receipt80,
    /// <summary>A4 sheet.</summary>
    A4,
}

/// <summary>The derived status of one subscription.</summary>
public enum SubscriptionStatus
{
    /// <summary>Today falls inside the window.</summary>
    Active,
    /// <summary>Active, but the window ends soon.</summary>
    Expiring,
    /// <summary>The window has ended.</summary>
    Expired,
    /// <summary>Not in force.</summary>
    Inactive,
    /// <summary>The window has not started.</summary>
    Future,
}
