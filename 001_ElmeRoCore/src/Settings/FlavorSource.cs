namespace ElmeRo.Core.Settings;

/// <summary>Where the active API flavor came from.</summary>
public enum FlavorSource
{
    /// <summary>Nothing else applied; the default.</summary>
    Default,

    /// <summary>The flavor the server published.</summary>
    Published,

    /// <summary>The last published flavor, stored from an earlier answer.</summary>
    LastPublished,

    /// <summary>The operator chose a flavor themselves.</summary>
    ManualOverride,

    /// <summary>Set by the environment.</summary>
    Environment,
}
