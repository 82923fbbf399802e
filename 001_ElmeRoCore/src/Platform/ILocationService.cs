namespace ElmeRo.Core.Platform;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Current coordinates, if the OS can give them; <c>null</c> when they are not available.
/// </summary>
public interface ILocationService
{
    /// <summary>Best-effort current position.</summary>
    Task<(double Latitude, double Longitude)?> GetCurrentAsync(CancellationToken ct = default);
}
