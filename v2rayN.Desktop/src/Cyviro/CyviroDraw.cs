using System;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace v2rayN.Desktop.Views.Cyviro;

/// <summary>
/// SVG-style colours, brushes, pens and path text for the immediate-mode drawings. Gradient points
/// are fractions of the filled bounds; dash lengths are given in drawing units.
/// </summary>
public static class Svg
{
    /// <summary>Path mini-language text ("F1" fill rule, relative commands and arcs included).</summary>
    public static Geometry Path(string d) => Geometry.Parse(d);

    /// <summary>"#RRGGBB" with the alpha a (0..1) on top.</summary>
    public static Color Rgb(string hex, double a = 1) => WithAlpha(Color.Parse(hex), a);

    /// <summary>
    /// The alpha is replaced, not multiplied with the colour's own.
    /// </summary>
    public static Color WithAlpha(Color c, double a) => Color.FromArgb(A(a), c.R, c.G, c.B);

    /// <summary>
    /// 0.5 gives 128: 127.5 rounds to even. Values outside 0..1 are clamped first.
    /// </summary>
    public static byte A(double a) => (byte)Math.Round(CyviroMath.Clamp01(a) * 255);

    private static ImmutableGradientStop[] Stops(Stop[] stops) =>
        stops.Select(s => new ImmutableGradientStop(s.Offset, s.Color)).ToArray();

    public static IImmutableBrush Linear(double x1, double y1, double x2, double y2, Stop[] stops, double opacity) =>
        new ImmutableLinearGradientBrush(Stops(stops), CyviroMath.Clamp01(opacity), null, null, GradientSpreadMethod.Pad,
            new RelativePoint(x1, y1, RelativeUnit.Relative), new RelativePoint(x2, y2, RelativeUnit.Relative));

    /// <summary>
    /// The centre and gradient origin coincide, and one relative radius serves both axes, so on
    /// non-square bounds the gradient is an ellipse.
    /// </summary>
    public static IImmutableBrush Radial(double cx, double cy, double r, Stop[] stops, double opacity) =>
        new ImmutableRadialGradientBrush(Stops(stops), CyviroMath.Clamp01(opacity), null, null, GradientSpreadMethod.Pad,
            new RelativePoint(cx, cy, RelativeUnit.Relative), new RelativePoint(cx, cy, RelativeUnit.Relative),
            new RelativeScalar(r, RelativeUnit.Relative), new RelativeScalar(r, RelativeUnit.Relative));

    public static IImmutableBrush Solid(Color c, double opacity = 1) => new ImmutableSolidColorBrush(c, CyviroMath.Clamp01(opacity));

    /// <summary>
    /// The SVG dash offset that starts a dash at distance <paramref name="at"/> along the path,
    /// wrapped into one dash-plus-gap period.
    /// </summary>
    public static double DashPhase(double dash, double gap, double at)
    {
        var p = dash + gap;
        // A non-positive period yields phase 0 instead of a NaN from % by zero.
        if (p <= 0) return 0;
        // Double % keeps the sign of -at, so p is added and the mod taken again to land in [0, p).
        // For dash 4, gap 2, at 1: -1 % 6 = -1, then 5 % 6 = 5.
        return ((-at % p) + p) % p;
    }

    /// <summary>A pen; dashes and their phase are in drawing units and scaled to the width here.</summary>
    public static IPen Pen(IBrush brush, double width, PenLineCap cap = PenLineCap.Flat,
        PenLineJoin join = PenLineJoin.Miter, double[]? dash = null, double phase = 0)
    {
        ImmutableDashStyle? ds = null;
        if (dash is { Length: > 0 } && width > 0)
            ds = new ImmutableDashStyle(dash.Select(d => d / width), phase / width);
        return new ImmutablePen(brush.ToImmutable(), width, ds, cap, join);
    }
}

/// <summary>Immediate-mode drawing calls: opacity multiplies the colour's own alpha.</summary>
public static class Dc
{
    private static IImmutableBrush B(Color c, double op) => Svg.Solid(c, op);

    public static void Fill(DrawingContext dc, Geometry g, IBrush brush) => dc.DrawGeometry(brush, null, g);

    public static void Fill(DrawingContext dc, Geometry g, Color c, double op = 1)
    {
        if (op <= 0) return;
        dc.DrawGeometry(B(c, op), null, g);
    }

    public static void Stroke(DrawingContext dc, Geometry g, IBrush brush, double w, double op = 1,
        PenLineCap cap = PenLineCap.Flat, PenLineJoin join = PenLineJoin.Miter, double[]? dash = null, double phase = 0)
    {
        if (op <= 0 || w <= 0) return;
        // A brush cannot take the opacity the way a colour does, so an opacity layer is pushed,
        // but only when op is below 1.
        using (op < 1 ? dc.PushOpacity(op) : default(DrawingContext.PushedState?))
            dc.DrawGeometry(null, Svg.Pen(brush, w, cap, join, dash, phase), g);
    }

    public static void Stroke(DrawingContext dc, Geometry g, Color c, double w, double op = 1,
        PenLineCap cap = PenLineCap.Flat, PenLineJoin join = PenLineJoin.Miter, double[]? dash = null, double phase = 0)
    {
        if (op <= 0 || w <= 0) return;
        dc.DrawGeometry(null, Svg.Pen(B(c, op), w, cap, join, dash, phase), g);
    }

    public static void Circle(DrawingContext dc, double cx, double cy, double r, Color c, double op = 1)
    {
        if (op <= 0 || r <= 0) return;
        dc.DrawEllipse(B(c, op), null, new Point(cx, cy), r, r);
    }

    public static void Circle(DrawingContext dc, double cx, double cy, double r, IBrush brush)
    {
        if (r <= 0) return;
        dc.DrawEllipse(brush, null, new Point(cx, cy), r, r);
    }

    public static void CircleStroke(DrawingContext dc, double cx, double cy, double r, Color c, double w, double op = 1,
        double[]? dash = null, double phase = 0)
    {
        if (op <= 0 || r <= 0 || w <= 0) return;
        dc.DrawEllipse(null, Svg.Pen(B(c, op), w, PenLineCap.Flat, PenLineJoin.Miter, dash, phase), new Point(cx, cy), r, r);
    }

    public static void Ellipse(DrawingContext dc, double cx, double cy, double rx, double ry, Color c, double op = 1)
    {
        if (op <= 0) return;
        dc.DrawEllipse(B(c, op), null, new Point(cx, cy), rx, ry);
    }

    public static void Line(DrawingContext dc, double x1, double y1, double x2, double y2, Color c, double w, double op = 1,
        PenLineCap cap = PenLineCap.Flat)
    {
        if (op <= 0 || w <= 0) return;
        dc.DrawLine(Svg.Pen(B(c, op), w, cap), new Point(x1, y1), new Point(x2, y2));
    }

    public static void RectFill(DrawingContext dc, double x, double y, double w, double h, Color c, double op = 1)
    {
        if (op <= 0) return;
        // Negative sizes become empty rectangles instead of reaching Rect.
        dc.DrawRectangle(B(c, op), null, new Rect(x, y, Math.Max(0, w), Math.Max(0, h)));
    }

    public static void RoundRect(DrawingContext dc, double x, double y, double w, double h, double r, Color c, double op = 1)
    {
        if (op <= 0) return;
        dc.DrawRectangle(B(c, op), null, new Rect(x, y, Math.Max(0, w), Math.Max(0, h)), r, r);
    }

    public static void RoundRectStroke(DrawingContext dc, double x, double y, double w, double h, double r, Color c, double sw,
        double op = 1)
    {
        if (op <= 0 || sw <= 0) return;
        dc.DrawRectangle(null, Svg.Pen(B(c, op), sw), new Rect(x, y, Math.Max(0, w), Math.Max(0, h)), r, r);
    }
}

/// <summary>Matrices in degrees; <see cref="Chain"/> reads like an SVG transform list, rightmost first.</summary>
public static class Mx
{
    public static Matrix T(double x, double y) => Matrix.CreateTranslation(x, y);

    public static Matrix S(double s) => Matrix.CreateScale(s, s);

    public static Matrix S(double sx, double sy) => Matrix.CreateScale(sx, sy);

    public static Matrix R(double deg) => Matrix.CreateRotation(deg * Math.PI / 180);

    /// <summary>
    /// The centre is moved to the origin, rotated about it, and then moved back.
    /// </summary>
    public static Matrix R(double deg, double cx, double cy) => Chain(T(cx, cy), R(deg), T(-cx, -cy));

    public static Matrix Chain(params Matrix[] ms)
    {
        var m = Matrix.Identity;
        // Avalonia transforms row vectors (point times matrix), so multiplying in reverse makes
        // the rightmost matrix act first, as in an SVG transform list.
        for (var i = ms.Length - 1; i >= 0; i--) m *= ms[i];
        return m;
    }
}

/// <summary>Opacity and clip scopes that close when disposed.</summary>
public static class SafeScope
{
    /// <summary>
    /// Out-of-range opacity is clamped. The caller must dispose the result to pop the layer.
    /// </summary>
    public static IDisposable Opacity(DrawingContext dc, double op) => dc.PushOpacity(CyviroMath.Clamp01(op));

    public static IDisposable Clip(DrawingContext dc, Geometry g) => dc.PushGeometryClip(g);
}
