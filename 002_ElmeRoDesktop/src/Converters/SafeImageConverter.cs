using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ElmeRo.Core.Models;

namespace ElmeRo.Desktop.Converters;

/// <summary>
/// Builds an ImageSource from a <see cref="FileUpload"/> (inline bytes) or an external
/// https raster URL, null for everything else (also SVG — WPF has no built-in SVG
/// decoder). When the binding target is Visibility, returns Visible when an image is
/// available (pass <c>invert</c> as parameter to flip) and Collapsed otherwise.
/// </summary>
public sealed class SafeImageConverter : IValueConverter
{
    public static ImageSource? From(object? value)
    {
        try
        {
            switch (value)
            {
                case FileUpload { ContentType: not "image/svg+xml" } upload when upload.Content.Length > 0:
                {
                    var bmp = new BitmapImage();

                    // OnLoad reads the whole stream during EndInit, so the stream can be disposed
                    // when the using block ends.
                    using (var ms = new MemoryStream(upload.Content))
                    {
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        // Decoding at 256 px keeps memory small; height scales to keep the aspect
                        // ratio.
                        bmp.DecodePixelWidth = 256;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                    }

                    // Freezing makes the bitmap read-only and shareable across threads.
                    bmp.Freeze();
                    return bmp;
                }
                // Only https loads here, and any URL whose path ends in .svg returns null; the
                // query string is not checked.
                case string url
                    when Uri.TryCreate(url, UriKind.Absolute, out var src)
                         && src.Scheme == Uri.UriSchemeHttps
                         && !src.AbsolutePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase):
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = src;
                    // Decode tile-sized, same as the inline variant.
                    bmp.DecodePixelWidth = 256;
                    // No OnLoad cache and no Freeze: the bitmap downloads asynchronously and stays
                    // unfrozen while it loads, and download failures raise events rather than
                    // throwing here.
                    bmp.EndInit();
                    return bmp;
                }
                default:
                    return null;
            }
        }
        catch (Exception)
        {
            // Corrupt/oversized uploads must never crash the card tree.
            return null;
        }
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var image = From(value);

        // The Visibility result does not depend on the download succeeding; a well-formed https
        // URL counts as an image.
        return targetType == typeof(Visibility)
            ? ((image is not null) != (parameter as string == "invert") ? Visibility.Visible : Visibility.Collapsed)
            : image!;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
