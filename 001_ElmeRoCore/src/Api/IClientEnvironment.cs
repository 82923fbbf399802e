namespace ElmeRo.Core.Api;

/// <summary>
/// Values the <c>X-App-*</c> headers carry on every call — the device identity the security
/// log groups sessions by, and the client version it reports. Supplied by the host, because
/// it needs a platform clock and the platform's screen metrics; the core stays free of both.
/// </summary>
public interface IClientEnvironment
{
    /// <summary>The client version, e.g. <c>"1.1"</c>.</summary>
    string AppVersion { get; }

    /// <summary>A stable per-install id — generated once and persisted across launches.</summary>
    string DeviceId { get; }

    /// <summary>The window size in logical pixels, e.g. <c>"414x896"</c>.</summary>
    string Screen { get; }

    /// <summary>The device's UTC offset, e.g. <c>"+03:00"</c>.</summary>
    string TimeZone { get; }
}
