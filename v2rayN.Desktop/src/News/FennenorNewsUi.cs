using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using ServiceLib.Fennenor.News;
using ServiceLib.Common;
using Path = Avalonia.Controls.Shapes.Path;

namespace v2rayN.Desktop.Views.News;

/// <summary>
/// Shared News-overlay styling. Consumes the semantic brushes + font from the application's theme
/// resources (with fixed fallbacks) so the overlays follow the window theme; the pure link logic lives in
/// ServiceLib.Fennenor.News.FennenorNewsLinks.
/// </summary>
public static class FennenorNewsUi
{
    /// <summary>Lucide paths: newspaper, alert-circle, and Close (x).</summary>
    public const string IconNewspaper = "M4 22h16a2 2 0 0 0 2-2V4a2 2 0 0 0-2-2H8a2 2 0 0 0-2 2v16a2 2 0 0 1-2 2Zm0 0a2 2 0 0 1-2-2v-9c0-1.1.9-2 2-2h2 M18 14h-8 M15 18h-5 M10 6h8v4h-8V6Z";

    public const string IconAlert = "M12 22a10 10 0 1 0 0-20 10 10 0 0 0 0 20z M12 8v4 M12 16h.01";

    public const string IconClose = "M18 6 6 18 M6 6l12 12";

    /// <summary>The open-URL seam: defaults to the OS opener (<c>ProcUtils.ProcessStart</c>) and can be replaced.</summary>
    public static Action<string> Open { get; set; } = url => ProcUtils.ProcessStart(url, "");

    /// <summary>Opens <paramref name="url"/> through Open if <c>FennenorNewsLinks.IsOpenable</c> accepts it;
    /// returns whether the URL was openable at all.</summary>
    public static bool TryOpen(string url)
    {
        // Non-openable URLs are never passed to Open, and the false result leaves the click
        // unhandled.
        if (!FennenorNewsLinks.IsOpenable(url))
        {
            return false;
        }

        Open(url);
        return true;
    }

    /// <summary>
    /// Looks the key up in the current application's resources each time it is read; only an IBrush
    /// value counts, otherwise a new brush is parsed from the fallback.
    /// </summary>
    public static IBrush Res(string key, string fallback) =>
        Application.Current?.TryFindResource(key, out object? v) == true && v is IBrush b ? b : new SolidColorBrush(Color.Parse(fallback));

    /// <summary>The window chrome: card surface + card border + Brand + secondary text.</summary>
    public static IBrush Surface => Res("Fennenor.Brush.Surface", "#0B1813");  // --card / --side-bg

    public static IBrush CardBorder => Res("Fennenor.Brush.CardBorder", "#162E23");  // --card-border / --footer-border

    public static IBrush TextSecondary => Res("Fennenor.Brush.TextSecondary", "#9AAFA5");  // --muted / --footer-desc

    public static IBrush Brand => Res("Fennenor.Brush.Brand", "#00FFA3");  // --accent / --footer-link

    public static IBrush AppRoot => Res("Fennenor.Brush.AppRoot", "#050E0A");  // --btn-primary-fg (text on Brand)

    /// <summary>A solid-color brush from a #RRGGBB/#AARRGGBB string, for fixed colors that do not follow the theme.</summary>
    public static IBrush Hex(string hex) => new SolidColorBrush(Color.Parse(hex));

    public static void UseAppFont(TemplatedControl c)
    {
        // Leaves the inherited font unchanged when the resource is missing or is not a FontFamily.
        if (Application.Current?.TryFindResource("Fennenor.Font.Sans", out object? v) == true && v is FontFamily f)
        {
            c.FontFamily = f;
        }
    }

    /// <summary>A 24-viewBox Lucide-style icon at the given size.</summary>
    public static Control Glyph(string data, IBrush stroke, double size) => new Viewbox
    {
        Width = size,
        Height = size,
        Child = new Canvas
        {
            Width = 24,
            Height = 24,
            Children =
            {
                new Path
                {
                    // Path data is parsed on every call, so a malformed string throws while the
                    // glyph is being built.
                    Data = StreamGeometry.Parse(data),
                    Stroke = stroke,
                    StrokeThickness = 2,
                    StrokeLineCap = PenLineCap.Round,
                    StrokeJoin = PenLineJoin.Round,
                },
            },
        },
    };

    /// <summary>
    /// Builds a TextBlock rendering <paramref name="text"/> in <paramref name="color"/>, with every detected link
    /// (FennenorNewsLinks.Find) underlined in Brand and clickable through TryOpen; the detected ranges come back in
    /// <paramref name="links"/>.
    /// </summary>
    public static TextBlock LinkText(string text, IBrush color, double fontSize, out IReadOnlyList<(int Start, int End, string Url)> links)
    {
        IReadOnlyList<(int Start, int End, string Url)> found = FennenorNewsLinks.Find(text);
        links = found;
        TextBlock tb = new() { Background = Brushes.Transparent, FontSize = fontSize, TextWrapping = TextWrapping.Wrap,
            Foreground = color };
        // Walks the ranges in list order, emitting plain text between them; this assumes Find
        // returns ranges sorted and non-overlapping, otherwise a slice would run backwards or
        // repeat text.
        int pos = 0;
        foreach (var (start, end, _) in found)
        {
            if (start > pos)
            {
                tb.Inlines.Add(new Run(text[pos..start]));
            }

            tb.Inlines.Add(new Run(text[start..end])
            {
                Foreground = Brand,
                TextDecorations = TextDecorations.Underline,
            });
            pos = end;
        }

        // Trailing plain text after the last link, or the whole text when no link was found.
        if (pos < text.Length)
        {
            tb.Inlines.Add(new Run(text[pos..]));
        }

        // Handlers are attached only when there is something to hit-test.
        if (found.Count > 0)
        {
            tb.PointerPressed += (_, e) =>
            {
                // The press is marked handled only when a link was hit and accepted, so other
                // presses still bubble, e.g. to a parent that dismisses on click.
                string? url = LinkAt(tb, found, e.GetPosition(tb));
                if (url is not null && (TryOpen(url)))
                {
                    e.Handled = true;
                }
            };
            // Hit-tests on every move so the hand cursor shows only over link characters.
            tb.PointerMoved += (_, e) => tb.Cursor = LinkAt(tb, found, e.GetPosition(tb)) is not null
                ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
        }

        return tb;
    }

    /// <summary>The URL of the detected link at <paramref name="p"/> (relative to the TextBlock), or null.</summary>
    public static string? LinkAt(TextBlock tb, IReadOnlyList<(int Start, int End, string Url)> links, Point p)
    {
        TextHitTestResult hit = tb.TextLayout.HitTestPoint(p);
        // Points beyond the laid-out text would otherwise snap to the nearest character and open a
        // link from empty space.
        if (!hit.IsInside)
        {
            return null;
        }

        int i = hit.TextPosition;
        foreach ((int s, int e, string url) in links)
        {
            // Ranges are half-open: with a link at [4,10), positions 4 through 9 match and 10 does
            // not.
            if (i >= s && i < e)
            {
                return url;
            }
        }

        return null;
    }

    /// <summary>A click point over the middle of the first rendered segment of a [start,end) range.</summary>
    public static Point? LinkPoint(TextBlock tb, int start, int end)
    {
        // A zero-length range is widened to one character so an empty link still yields a
        // rectangle.
        var rects = tb.TextLayout.HitTestTextRange(start, Math.Max(1, end - start)).ToList();
        if (rects.Count == 0)
        {
            return null;
        }

        Rect r = rects[0];
        // Clicks at most 6 px into the first segment rather than its centre, so the point stays
        // inside short or wrapped links; a 40 px wide segment at X=10 gives X=16.
        return new Point(r.X + Math.Min(r.Width / 2, 6), r.Y + (r.Height / 2));
    }
}
