using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ElmeRo.Desktop.Diagnostics;

/// <summary>
/// The layout checks the screenshot tour runs on every frame: visible elements drawn over one
/// another, and text cut off by the box it sits in. Each problem found is one line of the report.
/// </summary>
public static class LayoutInspector
{
    /// <summary>
    /// Pairs of visible texts, images, inputs and buttons under <paramref name="root"/> whose
    /// on-screen areas overlap by more than <paramref name="tolerance"/> pixels both ways. These are
    /// not overlaps: an element inside the other (a button's caption), an element hidden from hit
    /// testing (a placeholder drawn over its box), and an element covered by a background drawn
    /// over it (a dialog or drawer above the page).
    /// </summary>
    public static IReadOnlyList<string> FindOverlaps(FrameworkElement root, double tolerance)
    {
        var items = new List<(FrameworkElement Element, Rect Bounds)>();
        foreach (var element in Descendants(root))
        {
            if (element is TextBlock { Text.Length: > 0 } or Image or TextBoxBase or PasswordBox or ButtonBase
                && element.IsHitTestVisible && VisibleBounds(element, root) is { } bounds)
            {
                items.Add((element, bounds));
            }
        }

        var problems = new List<string>();
        for (var i = 0; i < items.Count; i++)
        {
            for (var j = i + 1; j < items.Count; j++)
            {
                var (below, belowBounds) = items[i];
                var (above, aboveBounds) = items[j];
                var overlap = Rect.Intersect(belowBounds, aboveBounds);
                if (overlap.IsEmpty || overlap.Width <= tolerance || overlap.Height <= tolerance ||
                    below.IsAncestorOf(above) || above.IsAncestorOf(below) || Covered(overlap, above, below, root))
                {
                    continue;
                }
                problems.Add($"overlap {overlap.Width:0}x{overlap.Height:0} at ({overlap.X:0},{overlap.Y:0}): {Describe(below)} and {Describe(above)}");
            }
        }
        return problems;
    }

    /// <summary>
    /// Texts under <paramref name="root"/> that stick out of a box cutting them off by more than
    /// <paramref name="tolerance"/> pixels: a box arranged smaller than its content clips it to the
    /// room it was given. Text a scroller moves out of view is not cut, nor is text trimmed with an
    /// ellipsis, which stays inside its box.
    /// </summary>
    public static IReadOnlyList<string> FindCutText(FrameworkElement root, double tolerance)
    {
        var problems = new List<string>();
        foreach (var text in Descendants(root).OfType<TextBlock>())
        {
            if (text.Text.Length == 0 || text.ActualWidth <= 0 || text.ActualHeight <= 0)
            {
                continue;
            }
            var area = new Rect(text.RenderSize);
            for (DependencyObject? node = text; node is not null && node != root; node = VisualTreeHelper.GetParent(node))
            {
                if (node is not FrameworkElement box || box is ScrollContentPresenter || LayoutInformation.GetLayoutClip(box) is not { } clip)
                {
                    continue;
                }
                var inBox = box == text ? area : text.TransformToAncestor(box).TransformBounds(area);
                var room = clip.Bounds;
                var overflow = Math.Max(Math.Max(room.Left - inBox.Left, inBox.Right - room.Right),
                                        Math.Max(room.Top - inBox.Top, inBox.Bottom - room.Bottom));
                if (overflow > tolerance)
                {
                    problems.Add($"cut text {overflow:0}px: {Describe(text)} in {Describe(box)}");
                    break;
                }
            }
        }
        return problems;
    }

    /// <summary>
    /// The visible elements under <paramref name="node"/>, depth-first in child order, so an element
    /// comes before the ones drawn over it in the same panel. Hidden branches are skipped.
    /// </summary>
    private static IEnumerable<FrameworkElement> Descendants(DependencyObject node)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is UIElement { IsVisible: false })
            {
                continue;
            }
            if (child is FrameworkElement element)
            {
                yield return element;
            }
            foreach (var nested in Descendants(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// The part of <paramref name="element"/> that shows, in <paramref name="root"/>'s coordinates:
    /// its area cut by the root and every clipping box above it. Null when nothing of it shows.
    /// </summary>
    private static Rect? VisibleBounds(FrameworkElement element, FrameworkElement root)
    {
        if (element.ActualWidth <= 0 || element.ActualHeight <= 0 || element.Opacity <= 0)
        {
            return null;
        }
        var bounds = element.TransformToAncestor(root).TransformBounds(new Rect(element.RenderSize));
        bounds.Intersect(new Rect(root.RenderSize));
        for (var node = VisualTreeHelper.GetParent(element); node is not null && node != root; node = VisualTreeHelper.GetParent(node))
        {
            if (node is FrameworkElement box && (box.ClipToBounds || box is ScrollContentPresenter))
            {
                bounds.Intersect(AreaIn(box, root));
            }
        }
        return bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0 ? null : bounds;
    }

    /// <summary>
    /// Whether a box holding <paramref name="above"/>, below the two elements' common ancestor,
    /// paints a background over the whole overlap, hiding <paramref name="below"/> there.
    /// </summary>
    private static bool Covered(Rect overlap, FrameworkElement above, FrameworkElement below, FrameworkElement root)
    {
        var common = above.FindCommonVisualAncestor(below);
        for (var node = VisualTreeHelper.GetParent(above); node is not null && node != common; node = VisualTreeHelper.GetParent(node))
        {
            var background = node switch
            {
                Panel panel => panel.Background,
                Border border => border.Background,
                Control control => control.Background,
                _ => null,
            };
            if (background is not null and not SolidColorBrush { Color.A: 0 } && AreaIn((FrameworkElement)node, root).Contains(overlap))
            {
                return true;
            }
        }
        return false;
    }

    private static Rect AreaIn(FrameworkElement box, FrameworkElement root) =>
        box.TransformToAncestor(root).TransformBounds(new Rect(box.RenderSize));

    /// <summary>The element's type, its name when it has one, and the start of its text.</summary>
    private static string Describe(FrameworkElement element)
    {
        var text = element switch
        {
            TextBlock block => block.Text,
            ContentControl { Content: string content } => content,
            _ => null,
        };
        var name = string.IsNullOrEmpty(element.Name) ? "" : " " + element.Name;
        return text is null ? element.GetType().Name + name
                            : $"{element.GetType().Name}{name} \"{(text.Length > 40 ? text[..40] + "…" : text)}\"";
    }
}
