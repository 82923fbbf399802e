/*
 * Builds a bitmap from an http or https URL for image bindings, decoding it at DecodeWidth pixels
 * wide; invalid input or a failure while creating the image gives null.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace ElmeRo.Desktop.Views.Content;

public sealed class UrlToImageConverter : IValueConverter
{

    /// <summary>
    /// Target decode width in pixels, 96 by default; the height follows the aspect ratio because
    /// only the width is set.
    /// </summary>
    public int DecodeWidth { get; set; } = 96;

    public object? Convert(object? value, Type t, object? p, CultureInfo c)
    {
        if (value is not string url || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return null;
        }

        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = uri;
            image.DecodePixelWidth = DecodeWidth;
            // OnLoad keeps the decoded image in memory once loaded instead of reading the source
            // again.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            image.EndInit();
            return image;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public object ConvertBack(object? value, Type t, object? p, CultureInfo c) => Binding.DoNothing;
}
