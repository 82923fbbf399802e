using ElmeRo.Core.Platform;
using Serilog;
using Windows.Devices.Geolocation;

namespace ElmeRo.Desktop.Services;

/// <summary>
/// The position from Windows location services; null when the user or the system denies access
/// or no position can be had.
/// </summary>
public sealed class WindowsLocationService : ILocationService
{
    public async Task<(double Latitude, double Longitude)?> GetCurrentAsync(CancellationToken ct = default)
    {
        try
        {
            if (await Geolocator.RequestAccessAsync().AsTask(ct) != GeolocationAccessStatus.Allowed)
            {
                return null;
            }
            var point = (await new Geolocator().GetGeopositionAsync().AsTask(ct)).Coordinate.Point.Position;
            return (point.Latitude, point.Longitude);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "No position from Windows location services");
            return null;
        }
    }
}
