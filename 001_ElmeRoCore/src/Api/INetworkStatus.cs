namespace ElmeRo.Core.Api;

/// <summary>
/// Network-availability probe. The default implementation is <see cref="SystemNetworkStatus"/>.
/// </summary>
public interface INetworkStatus
{
    /// <summary>
    /// True when some network interface is up; says nothing about whether the server is reachable.
    /// </summary>
    bool IsAvailable { get; }
}
