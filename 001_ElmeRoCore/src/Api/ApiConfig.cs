namespace ElmeRo.Core.Api;

/// <summary>Build-time API defaults.</summary>
public static class ApiConfig
{
    /// <summary>Production API base URL.</summary>
    public const string BaseUrl = "https://api.gymdesk.example/api/";

    public const string GymDashboardUrl = "https://gym.gymdesk.example";

    /// <summary>The published config manifest.</summary>
    public const string PublishedConfigUrl = "https://gymdesk.example/downloads/windows/config.json";

    /// <summary>
    /// Applies to each request: a call that has not completed within 20 seconds is treated as
    /// failed.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
}

/// <summary>Which API family the server speaks.</summary>
public sealed class FeatureFlags
{
    public FeatureFlags(ApiFlavor flavor) => Flavor = flavor;

    public ApiFlavor Flavor { get; }

    /// <summary>
    /// Only V2 counts; any other flavor behaves as the older API family.
    /// </summary>
    public bool IsV2 => Flavor == ApiFlavor.V2;
}
