// Part of the stand-in for LiveChartsCore.SkiaSharpView.WPF (not served here): the two chart
// controls hand what they hold to the served LiveChartsCore.SkiaSharpView's own in-memory chart,
// which draws it to an image, and this draws that image in the control.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF;

internal static class ChartImage
{
    /// <summary>Draws the chart at the given size, on a transparent background.</summary>
    public static void Draw(DrawingContext dc, InMemorySkiaSharpChart chart, Size size)
    {
        if (size.Width < 1 || size.Height < 1) return;
        chart.Width = (int)size.Width;
        chart.Height = (int)size.Height;
        chart.Background = SKColors.Transparent;
        using var image = chart.GetImage();
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = png.AsStream();
        bitmap.EndInit();
        dc.DrawImage(bitmap, new Rect(size));
    }
}
