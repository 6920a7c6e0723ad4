/*
 * Scene data and drawing helpers. WScene stores a palette, layers and windows, and groups its
 * windows once at construction. SvgB assembles SVG path text command by command and turns it into
 * an Avalonia Geometry. WorldKit builds immutable gradient brushes in absolute coordinates,
 * "everything except" clip geometries, and DrawingContext shortcuts for filled rectangles and
 * ovals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace v2rayN.Desktop.Views.Cyviro;

/// <summary>
/// Immutable after construction: every property is copied from the primary constructor, and the
/// derived window lists are computed once here rather than per frame.
/// </summary>
public sealed class WScene(string id, Color sky0, Color sky1, Color sky2, Color glow, Color acc, Color fill, Color win,
    int side, bool mirror, IReadOnlyList<WStar> stars, WLayer cel, Geometry far, Color? farFill, Action<DrawingContext>? farExtra, WLayer near,
    IReadOnlyList<WWin> windows, WLayer ground, bool wet, WLum? lum = null)
{
    public string Id { get; } = id;
    public Color Sky0 { get; } = sky0;
    public Color Sky1 { get; } = sky1;
    public Color Sky2 { get; } = sky2;
    public Color Glow { get; } = glow;
    public Color Acc { get; } = acc;
    public Color Fill { get; } = fill;
    public Color Win { get; } = win;
    public int Side { get; } = side;
    public bool Mirror { get; } = mirror;
    public IReadOnlyList<WStar> Stars { get; } = stars;
    public WLayer Cel { get; } = cel;
    public Geometry Far { get; } = far;
    public Color? FarFill { get; } = farFill;
    public Action<DrawingContext>? FarExtra { get; } = farExtra;
    public WLayer Near { get; } = near;
    public IReadOnlyList<WWin> Windows { get; } = windows;
    public WLayer Ground { get; } = ground;
    public bool Wet { get; } = wet;
    public WLum? Lum { get; } = lum;

    /// <summary>
    /// Bucket b lists the windows whose Bucket equals b, for b from 0 to CyviroEngine.WinBuckets -
    /// 1. A window with a Bucket outside that range lands in no list but still appears in Windows.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<WWin>> Buckets { get; } = Enumerable.Range(0, CyviroEngine.WinBuckets).Select(b => (IReadOnlyList<WWin>)windows.Where(w => w.Bucket == b).ToList()).ToList();
    /// <summary>
    /// Takes every other window, starting at index 0, so five windows give three reflections
    /// (indices 0, 2 and 4).
    /// </summary>
    public IReadOnlyList<WWin> Reflections { get; } = windows.Where((_, i) => i % 2 == 0).ToList();
}

/// <summary>
/// Fluent builder: each call appends one command and returns the same instance, so calls chain,
/// e.g. new SvgB().M(0,0).L(10,0).Z().Build().
/// </summary>
public sealed class SvgB
{
    private readonly System.Text.StringBuilder _d = new();
    /// <summary>
    /// Invariant culture keeps '.' as the decimal point under any locale, and "0.###" rounds to
    /// three places and drops trailing zeros, so 2.0 gives "2" and 1.23456 gives "1.235".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    public SvgB M(double x, double y) { _d.Append('M').Append(F(x)).Append(' ').Append(F(y)).Append(' '); return this; }
    public SvgB L(double x, double y) { _d.Append('L').Append(F(x)).Append(' ').Append(F(y)).Append(' '); return this; }
    public SvgB Q(double x1, double y1, double x, double y) { _d.Append('Q').Append(F(x1)).Append(' ').Append(F(y1)).Append(' ').Append(F(x)).Append(' ').Append(F(y)).Append(' '); return this; }
    public SvgB Z() { _d.Append("Z "); return this; }
    /// <summary>
    /// Appends raw path text unchanged, for commands that have no helper here.
    /// </summary>
    public SvgB Add(string d) { _d.Append(d).Append(' '); return this; }
    /// <summary>
    /// Every command leaves a trailing space, and Trim removes the last one.
    /// </summary>
    public string D => _d.ToString().Trim();
    /// <summary>
    /// "F1" at the start of Avalonia path markup selects the nonzero fill rule.
    /// </summary>
    public Geometry Build() => Svg.Path("F1 " + D);
}

public static class WorldKit
{
    /// <summary>
    /// A rectangle large enough to cover any scene, used as the outer area that shapes are cut out
    /// of.
    /// </summary>
    private static readonly Rect Everything = new(-100000, -100000, 200000, 200000);

    private static Avalonia.Media.Immutable.ImmutableGradientStop[] Stops(Stop[] stops)
        => stops.Select(s => new Avalonia.Media.Immutable.ImmutableGradientStop(s.Offset, s.Color)).ToArray();

    /// <summary>
    /// Both end points are in absolute coordinates. Pad spread extends the end colours beyond the
    /// line's ends. Opacity is passed through CyviroMath.Clamp01.
    /// </summary>
    public static IImmutableBrush Lin(double x1, double y1, double x2, double y2, Stop[] stops, double opacity = 1)
        => new ImmutableLinearGradientBrush(Stops(stops), CyviroMath.Clamp01(opacity), null, null, GradientSpreadMethod.Pad,
            new RelativePoint(x1, y1, RelativeUnit.Absolute), new RelativePoint(x2, y2, RelativeUnit.Absolute));

    /// <summary>
    /// With x fixed at 0 at both ends, the colour changes only with y.
    /// </summary>
    public static IImmutableBrush Vert(double y0, double y1, Stop[] stops, double opacity = 1)
        => Lin(0, y0, 0, y1, stops, opacity);

    /// <summary>
    /// The centre and the gradient origin share (cx, cy). Each radius is raised to at least 0.001,
    /// so a zero or negative radius still produces a brush.
    /// </summary>
    public static IImmutableBrush RadAt(double cx, double cy, double rx, double ry, Stop[] stops, double opacity = 1)
        => new ImmutableRadialGradientBrush(Stops(stops), CyviroMath.Clamp01(opacity), null, null, GradientSpreadMethod.Pad,
            new RelativePoint(cx, cy, RelativeUnit.Absolute), new RelativePoint(cx, cy, RelativeUnit.Absolute),
            new RelativeScalar(Math.Max(0.001, rx), RelativeUnit.Absolute), new RelativeScalar(Math.Max(0.001, ry), RelativeUnit.Absolute));

    /// <summary>
    /// Subtracts the circle from Everything, leaving a geometry that covers all area outside the
    /// circle.
    /// </summary>
    public static Geometry OutCircle(double cx, double cy, double r) => new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(Everything), new EllipseGeometry(new Rect(cx - r, cy - r, 2 * r, 2 * r)));
    /// <summary>
    /// Takes edges rather than a size: width is r - l and height is b - t, and the rectangle is
    /// then cut out of Everything.
    /// </summary>
    public static Geometry OutRect(double l, double t, double r, double b) => new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(Everything), new RectangleGeometry(new Rect(l, t, r - l, b - t)));
    public static Geometry RectG(double l, double t, double r, double b) => new RectangleGeometry(new Rect(l, t, r - l, b - t));

    /// <summary>
    /// A null pen means the rectangle is filled with no outline.
    /// </summary>
    public static void FillRect(this DrawingContext dc, double x, double y, double w, double h, IBrush b) => dc.DrawRectangle(b, null, new Rect(x, y, w, h));
    /// <summary>
    /// Draws only the outline, with no fill, using flat caps and miter joins; alpha is applied to
    /// the colour through Svg.Solid.
    /// </summary>
    public static void OvalStroke(this DrawingContext dc, double cx, double cy, double rx, double ry, Color c, double width, double alpha)
        => dc.DrawEllipse(null, Svg.Pen(Svg.Solid(c, alpha), width, PenLineCap.Flat, PenLineJoin.Miter), new Point(cx, cy), rx, ry);
    public static void Oval(this DrawingContext dc, double cx, double cy, double rx, double ry, IBrush b)
        => dc.DrawEllipse(b, null, new Point(cx, cy), rx, ry);
}
