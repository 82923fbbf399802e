using System.Net.NetworkInformation;

namespace ElmeRo.Core.Api;

/// <summary>
/// Network probe based on the system's interface snapshot; if the check fails, the network is
/// assumed to be available.
/// </summary>
public sealed class SystemNetworkStatus : INetworkStatus
{
    public bool IsAvailable
    {
        get
        {
            // Any exception from the probe reads as online, so callers still try the request and
            // see the real failure.
            try { return NetworkInterface.GetIsNetworkAvailable(); }
            catch { return true; }
        }
    }
}
