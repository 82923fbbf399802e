using System.Diagnostics;
using ElmeRo.Core.Platform;
using Serilog;

namespace ElmeRo.Desktop;

/// <summary>
/// Opens web links in the default browser. Anything but an absolute http or https URL is left
/// unopened, and a failure to start the browser is logged and swallowed.
/// </summary>
public sealed class ShellLauncher : IExternalLauncher
{
    public void Open(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            Log.Warning("Not a web link, not opened: {Url}", url);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not open {Url}", url);
        }
    }
}
