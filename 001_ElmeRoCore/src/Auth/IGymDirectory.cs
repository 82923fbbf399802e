using ElmeRo.Core.Models;

namespace ElmeRo.Core.Auth;

/// <summary>
/// The public gym catalogue behind the login screen's search. Reads gym names only —
/// the endpoint is unauthenticated, so it must never be offered a password.
/// </summary>
public interface IGymDirectory
{
    /// <summary>
    /// Gyms whose name contains <paramref name="search"/> (case-insensitive).
    /// An empty or blank string returns every gym.
    /// </summary>
    Task<IReadOnlyList<Gym>> SearchAsync(string search, CancellationToken ct = default);
}
