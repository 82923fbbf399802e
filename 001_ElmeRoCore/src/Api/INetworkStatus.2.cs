namespace ElmeRo.Core.Api;

/// <summary>The device's connectivity, supplied by the host platform.</summary>
public interface INetworkStatus
{
    /// <summary>True when the device has a usable internet connection.</summary>
    bool IsAvailable { get; }
}
