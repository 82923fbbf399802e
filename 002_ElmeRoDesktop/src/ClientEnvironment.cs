using System.Globalization;
using System.IO;
using System.Windows;
using ElmeRo.Core.Api;

namespace ElmeRo.Desktop;

/// <summary>
/// What the X-Client-* headers report: the app version, a device id made on first start and kept
/// under <see cref="App.DataDir"/>, the main window's size and the UTC offset.
/// </summary>
public sealed class ClientEnvironment : IClientEnvironment
{
    private string _screen = "0x0";

    public ClientEnvironment()
    {
        var version = typeof(ClientEnvironment).Assembly.GetName().Version;
        AppVersion = version is null ? "0.0" : $"{version.Major}.{version.Minor}";
        DeviceId = LoadDeviceId(Path.Combine(App.DataDir, "device-id"));
    }

    public string AppVersion { get; }

    public string DeviceId { get; }

    /// <summary>
    /// The main window's size, read on the UI thread. A request built on another thread gets the
    /// size read last, and "0x0" before any window.
    /// </summary>
    public string Screen
    {
        get
        {
            if (Application.Current is { } app && app.Dispatcher.CheckAccess() && app.MainWindow is { } window)
            {
                _screen = string.Create(CultureInfo.InvariantCulture, $"{Math.Round(window.ActualWidth)}x{Math.Round(window.ActualHeight)}");
            }
            return _screen;
        }
    }

    /// <summary>The local offset from UTC now, e.g. "+03:00".</summary>
    public string TimeZone
    {
        get
        {
            var offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
            return (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The id saved in <paramref name="path"/>, or a new one saved there.</summary>
    private static string LoadDeviceId(string path)
    {
        if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } saved)
        {
            return saved;
        }
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, id);
        return id;
    }
}
