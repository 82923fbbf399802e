namespace ElmeRo.Core.Auth;

/// <summary>
/// Reads the signed-in account's role and profile, caching the answer per session token.
/// </summary>
public interface IAccessService
{
    /// <summary>
    /// The account's role and profile state, from the cache or the server.
    /// </summary>
    Task<Access> GetAsync(CancellationToken ct = default);

    /// <summary>Forget the cached answer — the next <see cref="GetAsync"/> calls again.</summary>
    void Reset();
}
