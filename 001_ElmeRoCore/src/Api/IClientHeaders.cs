namespace ElmeRo.Core.Api;

/// <summary>
/// The PHP client's header contract above the session token: an idempotency key on every
/// non-GET, a cache bypass on refreshing list reads, and the device-identity / client-version
/// headers the backend's security log reads.
/// </summary>
public interface IClientHeaders
{
    /// <summary>Headers to attach to a request for <paramref name="path"/>.</summary>
    IEnumerable<KeyValuePair<string, string>> For(string path);
}
