/*
 * Saves and opens files, and prints a WPF element as paged images. WpfFileSaver asks for a target
 * path with the standard save dialog, writes the bytes and returns the chosen path, and Open hands
 * a path to the shell. VisualPrinter shows a print dialog and switches a dark theme to light. It
 * then scales the element to the page width and cuts it into page-height strips, each drawn by a
 * VisualBrush onto its own FixedPage. The dark theme is restored in a finally block, so it comes
 * back after cancellation of layout, empty elements and print errors alike.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using ElmeRo.Core.Platform;
using Serilog;

namespace ElmeRo.Desktop.Services;

/// <summary>File saving through the standard dialog.</summary>
public sealed class WpfFileSaver : IFileSaver
{
    /// <summary>
    /// Returns null when the dialog is cancelled; otherwise the full chosen path. The extension is
    /// passed without a dot, so label "PDF" and extension "pdf" give the filter "PDF (*.pdf)|*.pdf"
    /// and the default extension ".pdf". Write errors are not caught here and reach the caller.
    /// </summary>
    public async Task<string?> SaveAsync(
        byte[] content, string suggestedName, string filterLabel, string extension)
    {
        var dialog = new SaveFileDialog
        {
            FileName = suggestedName,
            DefaultExt = "." + extension,
            AddExtension = true,
            Filter = $"{filterLabel} (*.{extension})|*.{extension}",
            OverwritePrompt = true,
            InitialDirectory = Environment.GetFolderPath(
                Environment.SpecialFolder.MyDocuments),
        };
        // ShowDialog returns a nullable bool, so anything other than true (false or null) counts
        // as cancelled.
        if (dialog.ShowDialog(Application.Current?.MainWindow) != true)
        {
            return null;
        }
        await File.WriteAllBytesAsync(dialog.FileName, content);
        Log.Information("Saved {File}", dialog.FileName);
        return dialog.FileName;
    }

    /// <summary>
    /// Opens the file with whatever the shell associates with it; failures are only logged, so
    /// callers get no signal that nothing opened.
    /// </summary>
    public void Open(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not open {File}", path);
        }
    }
}

/// <summary>
/// Prints a WPF element by drawing it through a <see cref="System.Windows.Controls.PrintDialog"/>.
/// A dark theme is switched to light for the duration of the print and restored after.
/// </summary>
public static class VisualPrinter
{
    /// <summary>Prints <paramref name="element"/>, cut into pages that fit the printable area.</summary>
    public static async Task PrintAsync(FrameworkElement element, string description)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The dialog is shown before any theme change, so a cancelled dialog leaves the theme
        // untouched.
        var wasDark = Wpf.Ui.Appearance.ApplicationThemeManager.GetAppTheme()
                      == Wpf.Ui.Appearance.ApplicationTheme.Dark;
        if (wasDark)
        {
            ApplyTheme(Wpf.Ui.Appearance.ApplicationTheme.Light);
        }

        try
        {
            // Let the re-theming propagate before measuring.
            await System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            await Task.Delay(250);
            element.UpdateLayout();

            // With a 816×1056 printable area, usable space is 744×984; a 1000×3000 element gets
            // scale 0.744, slices of about 1322.6 source units, and three pages, the last about
            // 354.8 tall.
            const double margin = 36;
            var pageWidth = dialog.PrintableAreaWidth;
            var pageHeight = dialog.PrintableAreaHeight;
            var sourceWidth = element.ActualWidth;
            var sourceHeight = element.ActualHeight;
            // A zero-size element returns here, but the finally block still restores the dark
            // theme.
            if (sourceWidth <= 0 || sourceHeight <= 0)
            {
                return;
            }

            // Scale the whole sheet to fit the page width, then cut it into
            // page-height strips.
            var scale = Math.Min(1, (pageWidth - (margin * 2)) / sourceWidth);
            // The slice height is in source units, so dividing by the scale makes each slice, once
            // scaled down, fill the usable page height exactly.
            var sliceHeight = (pageHeight - (margin * 2)) / scale;

            var document = new FixedDocument();
            document.DocumentPaginator.PageSize = new Size(pageWidth, pageHeight);

            for (double top = 0; top < sourceHeight; top += sliceHeight)
            {
                // The last strip is cut short to the remaining height, so no page shows space
                // beyond the element.
                var height = Math.Min(sliceHeight, sourceHeight - top);
                // The Viewbox selects only this strip of the element in absolute source units, and
                // Fill stretches it onto a rectangle of the same aspect ratio, so nothing is
                // distorted.
                var visual = new VisualBrush(element)
                {
                    Viewbox = new Rect(0, top, sourceWidth, height),
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Stretch = Stretch.Fill,
                };
                var rectangle = new System.Windows.Shapes.Rectangle
                {
                    Width = sourceWidth * scale,
                    Height = height * scale,
                    Fill = visual,
                };
                var page = new FixedPage
                {
                    Width = pageWidth,
                    Height = pageHeight,
                    Background = Brushes.White,
                };
                FixedPage.SetLeft(rectangle, margin);
                FixedPage.SetTop(rectangle, margin);
                page.Children.Add(rectangle);
                var content = new PageContent();
                ((System.Windows.Markup.IAddChild)content).AddChild(page);
                document.Pages.Add(content);
            }

            // Exceptions from layout or printing are logged and swallowed, so the caller's await
            // completes normally even when printing fails.
            dialog.PrintDocument(document.DocumentPaginator, description);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Printing failed");
        }
        finally
        {
            if (wasDark)
            {
                ApplyTheme(Wpf.Ui.Appearance.ApplicationTheme.Dark);
            }
        }
    }

    /// <summary>
    /// Applies the theme without a window backdrop and reapplies the fixed accent colour for that
    /// theme. PrintAsync calls it both to lighten and to restore.
    /// </summary>
    internal static void ApplyTheme(Wpf.Ui.Appearance.ApplicationTheme theme)
    {
        Wpf.Ui.Appearance.ApplicationThemeManager.Apply(theme, Wpf.Ui.Controls.WindowBackdropType.None, false);
        Wpf.Ui.Appearance.ApplicationAccentColorManager.Apply(
            System.Windows.Media.Color.FromRgb(0xFF, 0x75, 0x00), theme, false);
    }
}
