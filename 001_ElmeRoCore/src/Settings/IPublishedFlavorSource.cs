namespace ElmeRo.Core.Settings;

using System.Threading;
using System.Threading.Tasks;
using ElmeRo.Core.Api;

/// <summary>
/// Asks the server which flavor it was published in.
/// </summary>
public interface IPublishedFlavorSource
{
    /// <summary>The published flavor, or null when none could be determined.</summary>
    Task<ApiFlavor?> GetAsync(CancellationToken ct = default);
}
