using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace ElmeRo.Desktop.Converters;

/// <summary>
/// External metadata image URL (publisher icon, discussion avatar) → ImageSource, or
/// null on anything malformed or lacking a usable web scheme: only https/http URLs
/// are loaded (javascript:, pipes and file:// references stay unreachable).
/// </summary>
public sealed class UrlToImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Unlike SafeImageConverter, plain http is accepted here too, and SVG paths are not
        // filtered.
        if (value is not string url
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return null;
        }

        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = uri;
            // Decoding at 96 px wide with the height following the aspect ratio.
            image.DecodePixelWidth = 96; // these ride list rows: keep the decode icon-sized
            image.CacheOption = BitmapCacheOption.OnLoad;
            // Skipping embedded colour profiles avoids decode errors from malformed profiles on
            // third-party images.
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            image.EndInit();
            return image;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
