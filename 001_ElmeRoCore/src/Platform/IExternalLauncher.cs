namespace ElmeRo.Core.Platform;

/// <summary>
/// Hands a URL to the platform's handler (the default browser), so it opens in another app.
/// </summary>
public interface IExternalLauncher
{
    /// <summary>Fire and forget.</summary>
    void Open(string url);
}
