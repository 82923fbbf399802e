namespace ElmeRo.Core.Settings;

/// <summary>Persistence for <see cref="AppSettings"/>.</summary>
public interface ISettingsStore
{
    /// <summary>The loaded settings. Mutate this, then call <see cref="Save"/>.</summary>
    AppSettings Current { get; }

    /// <summary>Persists <see cref="Current"/>.</summary>
    void Save();
}
