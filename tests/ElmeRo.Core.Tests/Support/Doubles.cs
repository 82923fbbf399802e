using ElmeRo.Core.Api;
using ElmeRo.Core.Platform;

namespace ElmeRo.Core.Tests.Support;

/// <summary>The device's connectivity, fixed.</summary>
public sealed class Network(bool up = true) : INetworkStatus
{
    public bool IsAvailable => up;
}

/// <summary>A clock stopped at <c>now</c>, in UTC.</summary>
public sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => now;
    public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
}

/// <summary>The desktop's launcher: records the links it was asked to open.</summary>
public sealed class RecordingLauncher : IExternalLauncher
{
    public List<string> Opened { get; } = [];
    public void Open(string url) => Opened.Add(url);
}
