/*
 * Custom Avalonia controls that each override Render to paint one piece of a receipt-printer scene
 * using geometry, gradient brushes, clips and dashed pens. Most of them read the shared colour
 * FennenorKassaView.Brand on every render, and some also call helpers on that class, so changing
 * Brand recolours them on their next redraw. KassaLed and KassaLcdIcon are driven by a time value
 * T, and KassaStamp by Spread. Each of these setters calls InvalidateVisual, so whatever updates
 * the property also schedules the redraw. KassaSeat repaints only when Lit actually changes, and
 * the other controls draw purely from their Bounds.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using RRect = Avalonia.RoundedRect;

namespace v2rayN.Desktop.Views;

/// <summary>Badan printer: kotak berwarna arang dengan sorotan tipis di tepi atas.</summary>
internal sealed class KassaPrinterBody : Decorator
{
    /// <summary>
    /// Fills the outline three times in order: a dark vertical gradient, a faint white radial glow,
    /// and then two thin lines. Later fills paint over earlier ones, so reordering them changes the
    /// look.
    /// </summary>
    public override void Render(DrawingContext ctx)
    {
        var w = Bounds.Width;
        var h = Bounds.Height;

        var shape = new StreamGeometry();
        using (var g = shape.Open())
        {
            // Each corner is a quadratic curve whose control point is the true corner. For
            // example, the top-right curve runs from (w-22,0) through control (w,0) to (w,22).
            // This gives radius-22 top corners and radius-10 bottom corners.
            g.BeginFigure(new Point(22, 0), true);
            g.LineTo(new Point(w - 22, 0));
            g.QuadraticBezierTo(new Point(w, 0), new Point(w, 22));
            g.LineTo(new Point(w, h - 10));
            g.QuadraticBezierTo(new Point(w, h), new Point(w - 10, h));
            g.LineTo(new Point(10, h));
            g.QuadraticBezierTo(new Point(0, h), new Point(0, h - 10));
            g.LineTo(new Point(0, 22));
            g.QuadraticBezierTo(new Point(0, 0), new Point(22, 0));
            g.EndFigure(true);
        }
        ctx.DrawGeometry(
            new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#29342E"), 0.0),
                    new GradientStop(Color.Parse("#1B231F"), 0.55),
                    new GradientStop(Color.Parse("#121815"), 1.0),
                },
            }, null, shape);
        // The brush uses absolute units, so the glow sits at the middle of the top edge with
        // radius 0.6·w. For w=200 it is centred at (100,0) with radius 120, and its alpha falls
        // from 18 to 0.
        ctx.DrawGeometry(
            new RadialGradientBrush
            {
                Center = new RelativePoint(w / 2, 0, RelativeUnit.Absolute),
                GradientOrigin = new RelativePoint(w / 2, 0, RelativeUnit.Absolute),
                RadiusX = new RelativeScalar(w * 0.6, RelativeUnit.Absolute),
                RadiusY = new RelativeScalar(w * 0.6, RelativeUnit.Absolute),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(18, 255, 255, 255), 0),
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 1),
                },
            }, null, shape);
        // The highlight is drawn at y=0.5 so the 1-wide pen covers the top pixel row. It is inset
        // 18 at each end, and its horizontal gradient peaks at alpha 56 in the middle and fades to
        // transparent at both ends.
        ctx.DrawLine(
            new Pen(new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 0),
                    new GradientStop(Color.FromArgb(56, 255, 255, 255), 0.5),
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 1),
                },
            }, 1),
            new Point(18, 0.5), new Point(w - 18, 0.5));
        // This faint line sits 4 units above the bottom and is inset 10, matching the bottom
        // corner radius.
        ctx.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(13, 0xFF, 0xFF, 0xFF)), 1),
            new Point(10, h - 4), new Point(w - 10, h - 4));
    }
}

/// <summary>Pinggiran slot sempit — garis tipis yang menyala pelan.</summary>
internal sealed class KassaSlotHead : Control
{
    public override void Render(DrawingContext ctx)
    {
        var w = Bounds.Width;
        var c = FennenorKassaView.Brand;
        // The end point is absolute (0,5), so the shadow fades from near-opaque black to
        // transparent over the first 5 units of height.
        ctx.DrawRectangle(new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Absolute),
            EndPoint = new RelativePoint(0, 5, RelativeUnit.Absolute),
            GradientStops =
            {
                new GradientStop(Color.FromArgb(0xF2, 0, 0, 0), 0),
                new GradientStop(Colors.Transparent, 1),
            },
        }, null, new Rect(0, 0, w, Bounds.Height));
        // A wide glow bar with brand alpha 46 is drawn first, then a brighter 2-high line with
        // alpha 140 on top of it. Math.Max gives zero width instead of a negative one when the
        // control is narrower than 24 or 32.
        ctx.DrawRectangle(new SolidColorBrush(Color.FromArgb(46, c.R, c.G, c.B)), null, new Rect(12, 2, Math.Max(0, w - 24), 8), 4, 4);
        ctx.DrawRectangle(new SolidColorBrush(Color.FromArgb(140, c.R, c.G, c.B)), null, new Rect(16, 5, Math.Max(0, w - 32), 2), 1, 1);
    }
}

/// <summary>Lampu daya: cahayanya berdenyut sedikit.</summary>
internal sealed class KassaLed : Control
{
    private double _t;
    /// <summary>
    /// The setter invalidates on every assignment, even if the value is unchanged, so each tick
    /// causes a render.
    /// </summary>
    public double T { get => _t; set { _t = value; InvalidateVisual(); } }

    public override void Render(DrawingContext ctx)
    {
        // Maps T onto the window from 380 to 1680. For example, T=1030 gives since=0.5.
        var since = (_t - 380D) / 1300D; // 0..1 ketika cetakan berjalan
        // Below 300 the LED stays dim at 0.25. While since is strictly between 0 and 1 it pulses
        // between 0.35 and 1 following sin(T/70); at T≈1429 the sine is about 1 and op≈1.
        // Otherwise op is 1.
        var op = _t < 300D ? 0.25D
            : since > 0D && since < 1D ? 0.35D + (0.65D * (0.5D + (0.5D * Math.Sin(_t / 70D))))
            : 1D;
        var c = FennenorKassaView.Brand;
        // The halo radius equals the shorter side and the core radius is half of it. The halo
        // alpha is 0.45·op·255, truncated by the byte cast, so op=1 gives 114.
        var d = Math.Min(Bounds.Width, Bounds.Height);
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        ctx.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(0.45D * op * 255D), c.R, c.G, c.B)), null, center, d, d);
        ctx.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(op * 255D), c.R, c.G, c.B)), null, center, d / 2, d / 2);
    }
}

/// <summary>Ikon layar: tiga titik menunggu, lalu kotak bertanda plus (viewBox 24).</summary>
internal sealed class KassaLcdIcon : Control
{
    private double _t;
    public double T { get => _t; set { _t = value; InvalidateVisual(); } }

    public override void Render(DrawingContext ctx)
    {
        // k scales a 24-unit design box to the control width, and that same k is used for y, so
        // the art assumes a roughly square control.
        var k = Bounds.Width / 24;
        var c = FennenorKassaView.Brand;
        // Tiga titik berkedip selama menunggu.
        if (_t < 1560D)
        {
            for (var i = 0; i < 3; i++)
            {
                // Each dot is phase-shifted by 0.9 rad so the blinks ripple left to right.
                // Negative sine is clamped to 0, keeping op between 0.25 and 1; for example i=0 at
                // T=0 gives 0.25.
                var op = 0.25D + (0.75D * Math.Max(0D, Math.Sin((_t / 110D) - (i * 0.9D))));
                ctx.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(op * 255D), c.R, c.G, c.B)), null, new Point((5 + (7 * i)) * k, 12 * k), 2 * k, 2 * k);
            }
        }
        // The value comes from Span on a window starting at 1640 with length 300, passed through
        // OutCubic. It is then used, times 255, as the alpha of both pens, and anything at or
        // below 0 draws nothing.
        var draw = FennenorKassaView.OutCubic(FennenorKassaView.Span(_t, 1640D, 300D));
        if (draw <= 0)
        {
            return;
        }
        var ink = new SolidColorBrush(Color.FromArgb((byte)(draw * 255D), c.R, c.G, c.B));
        var stroke = new Pen(ink, 2 * k, null, PenLineCap.Round, PenLineJoin.Round);
        var thick = new Pen(ink, 2.4 * k, null, PenLineCap.Round, PenLineJoin.Miter);
        // Kotak dengan tanda plus.
        ctx.DrawRectangle(null, stroke, new Rect(6.5 * k, 2.5 * k, 11 * k, 19 * k), 2.6 * k, 2.6 * k);
        // The plus arms run from 8.2 to 15.8 on both axes, crossing at the design centre (12,12)
        // inside the 11×19 box. They use a thicker 2.4 pen than the 2-wide outline.
        ctx.DrawLine(thick, new Point(12 * k, 8.2 * k), new Point(12 * k, 15.8 * k));
        ctx.DrawLine(thick, new Point(8.2 * k, 12 * k), new Point(15.8 * k, 12 * k));
    }
}

/// <summary>Kertas struk gelap kehijauan dengan gerigi robek di tepi bawah.</summary>
internal sealed class KassaPaper : Decorator
{
    public override void Render(DrawingContext ctx)
    {
        var width = Bounds.Width;
        var height = Bounds.Height;
        // Gerigi zigzag di tepi bawah.
        var paper = new StreamGeometry();
        using (var g = paper.Open())
        {
            g.BeginFigure(new Point(0, 0), true);
            g.LineTo(new Point(width, 0));
            // The right edge stops at height-7, where the zigzag begins, stepping 7 units leftward
            // and alternating between the bottom edge and 7 above it.
            g.LineTo(new Point(width, height - 7));
            double x = width;
            var up = true;
            while (x > 0)
            {
                var nx = Math.Max(0D, x - 7);
                var ny = up ? height : height - 7;
                // The final point at x=0 is forced to height-7 so the edge closes level with the
                // figure. For width 20 the points are (13,h), (6,h-7) and (0,h-7); for width 0 the
                // loop does not run.
                g.LineTo(new Point(nx, nx > 0 ? ny : height - 7));
                x = nx;
                up = !up;
            }
            g.EndFigure(true);
        }
        // The clip makes both the gradient and the streaks take on the torn outline.
        using (ctx.PushGeometryClip(paper))
        {
            ctx.DrawRectangle(
                new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.Parse("#141C18"), 0.0),
                        new GradientStop(Color.Parse("#0F1512"), 1.0),
                    },
                }, null, new Rect(0, 0, width, height));
            // Goresan tipis mirip serat kertas.
            var streak = new SolidColorBrush(Color.FromArgb(0x04, 0xFF, 0xFF, 0xFF));
            // Draws a 1-high white line at alpha 4 every 3 units down the full height.
            for (double y = 0; y < height; y += 3)
            {
                ctx.DrawRectangle(streak, null, new Rect(0, y, width, 1));
            }
        }
    }
}

/// <summary>Bingkai slot: garis putus-putus samar dengan cahaya redup di belakang.</summary>
internal sealed class KassaSeatsBox : Decorator
{
    public override void Render(DrawingContext ctx)
    {
        var w = Bounds.Width;
        var h = Bounds.Height;
        var c = FennenorKassaView.Brand;
        var bounds = new Rect(0, 0, w, h);
        // Clipping to a radius-12 rounded rectangle keeps the top-centred glow, with radius 0.8·w
        // and alpha 23 falling to 0, inside the same corners as the dashed border.
        using (ctx.PushClip(new RRect(bounds, 12)))
        {
            ctx.DrawRectangle(new RadialGradientBrush
            {
                Center = new RelativePoint(w / 2, 0, RelativeUnit.Absolute),
                GradientOrigin = new RelativePoint(w / 2, 0, RelativeUnit.Absolute),
                RadiusX = new RelativeScalar(w * 0.8, RelativeUnit.Absolute),
                RadiusY = new RelativeScalar(w * 0.8, RelativeUnit.Absolute),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(23, c.R, c.G, c.B), 0),
                    new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1),
                },
            }, null, bounds);
        }
        var dash = new Pen(
            new SolidColorBrush(Color.FromArgb(0x4D, c.R, c.G, c.B)), 1.5,
            new DashStyle(new double[] { 2.6666666666666665, 2 }, 0));
        // Deflating by half the 1.5 pen width keeps the whole stroke inside the bounds.
        ctx.DrawRectangle(null, dash, bounds.Deflate(0.75), 12, 12);
    }
}

/// <summary>
/// Slot kartu — kotak garis putus-putus yang bila terisi menyala dalam brand;
/// K negatif menandai slot cadangan bergambar HP.
/// </summary>
internal sealed class KassaSeat : Control
{
    private bool _lit;

    /// <summary>
    /// K is fixed at construction. The centre transform origin makes any render transform set on
    /// the seat scale or rotate about its middle.
    /// </summary>
    public KassaSeat(int k)
    {
        K = k;
        RenderTransformOrigin = RelativePoint.Center;
    }

    public int K { get; }

    public bool Lit
    {
        get => _lit;
        // Invalidates only on an actual change, so repeatedly setting the same state costs no
        // redraw.
        set { if (_lit != value) { _lit = value; InvalidateVisual(); } }
    }

    public override void Render(DrawingContext ctx)
    {
        var c = FennenorKassaView.Brand;
        var bounds = new Rect(0, 0, Bounds.Width, Bounds.Height);
        // A negative K always draws the reserve frame and glyph and returns early, so Lit has no
        // visible effect on such seats.
        if (K < 0)
        {
            // Slot cadangan: bingkai brand dengan glyf HP.
            ctx.DrawRectangle(
                new SolidColorBrush(Color.FromArgb(0x1F, c.R, c.G, c.B)),
                new Pen(new SolidColorBrush(Color.FromArgb(0x4D, c.R, c.G, c.B)), 1),
                bounds.Deflate(0.5), 7, 7);
            Phone(ctx, Color.FromArgb(0xBF, c.R, c.G, c.B));
            return;
        }
        if (_lit)
        {
            // Cahaya lembut di balik, lalu kartu penuh.
            ctx.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x59, c.R, c.G, c.B)), null, bounds.Inflate(3), 10, 10);
            ctx.DrawRectangle(new SolidColorBrush(c), null, bounds, 7, 7);
            Phone(ctx, Color.Parse("#02140B"));
        }
        else
        {
            ctx.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(0x59, 0xFF, 0xFF, 0xFF)), 1.5,
                new DashStyle(new double[] { 2.6666666666666665, 2 }, 0)), bounds.Deflate(0.75), 7, 7);
        }
    }

    // Glyf HP kecil yang digambar dengan garis, dipusatkan di slot.
    private void Phone(DrawingContext ctx, Color color)
    {
        // The 12×18 glyph is scaled by 11/12 and centred. For 30×30 bounds, left=(30-11)/2=9.5 and
        // top=(30-16.5)/2=6.75.
        var scale = 11.0 / 12.0;
        var left = (Bounds.Width - (12 * scale)) / 2;
        var top = (Bounds.Height - (18 * scale)) / 2;
        var pen = new Pen(new SolidColorBrush(color), 1.8 * scale, null, PenLineCap.Round, PenLineJoin.Miter);
        ctx.DrawRectangle(null, pen, new Rect(left + (1.5 * scale), top + (1 * scale), 9 * scale, 16 * scale), 2 * scale, 2 * scale);
        ctx.DrawLine(pen, new Point(left + (5 * scale), top + (14 * scale)), new Point(left + (7 * scale), top + (14 * scale)));
    }
}

/// <summary>
/// Stempel koin: lingkaran ganda yang dimiringkan dengan cincin teks dan tanda
/// di tengah, lalu titik-titik brand yang menyebar keluar.
/// </summary>
internal sealed class KassaStamp : Control
{
    /// <summary>
    /// The ring has radius 45, so its circumference is about 282.7. Spreading the text over 276
    /// leaves a small gap where the ring closes.
    /// </summary>
    private const double RingLength = 276;
    private const int Drops = 11;

    private readonly string _text;
    private readonly string _plus;
    private readonly FontFamily _mono;
    private float _spread;

    public KassaStamp(string word, string plus, FontFamily mono)
    {
        // A word shorter than 12 characters is appended a second time with a separator, so short
        // words fill more of the ring.
        _text = word + " · DORBETEC · " + (word.Length < 12 ? word + " · " : string.Empty);
        _plus = plus;
        _mono = mono;
        RenderTransformOrigin = RelativePoint.Center;
    }

    /// <summary>0 tanpa titik, 1 titik-titik menyebar penuh.</summary>
    public float Spread { get => _spread; set { _spread = value; InvalidateVisual(); } }

    public override void Render(DrawingContext ctx)
    {
        var c = FennenorKassaView.Brand;
        var brand = new SolidColorBrush(c);
        // Sketsa 120×120, dimiringkan -12° dari pusat.
        var k = Bounds.Width / 120.0;
        var o = new Point(60, 60);
        using (ctx.PushTransform(Matrix.CreateScale(k, k)))
        {
            using (ctx.PushTransform(
                    Matrix.CreateTranslation(-60, -60) * Matrix.CreateRotation(-0.20943951023931953) * Matrix.CreateTranslation(60, 60)))
            {
                // Pelat koin.
                ctx.DrawEllipse(new SolidColorBrush(Color.FromArgb(0x0F, c.R, c.G, c.B)), null, o, 56, 56);
                ctx.DrawEllipse(null, new Pen(brand, 3.2), o, 56, 56);
                ctx.DrawEllipse(null, new Pen(brand, 1.6), o, 35, 35);
                DrawRingText(ctx, brand);
                // Falls back to the default font when no mono family was given. The mark is
                // centred horizontally at x=60 with its baseline at y=70.
                var plus = new FormattedText(_plus, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, new Typeface(_mono ?? FontFamily.Default, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal), 28, brand);
                ctx.DrawText(plus, new Point(60 - (plus.Width / 2), 70 - plus.Baseline));
            }
            // The drops are drawn outside the rotation but inside the scale, so they share the
            // design space without being tilted.
            DrawDrops(ctx, brand);
        }
    }

    private void DrawRingText(DrawingContext ctx, IBrush brand)
    {
        var typeface = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal);
        // Each character gets its own FormattedText so it can be placed and rotated individually
        // along the circle.
        var glyphs = _text.Select(ch => new FormattedText(ch.ToString(),
            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 9.5, brand)).ToList();
        var natural = glyphs.Sum(g => g.WidthIncludingTrailingWhitespace);
        // Huruf diratakan mengisi 276px busur, jarak tiap huruf sama.
        var extra = (RingLength - natural) / _text.Length;
        var start = Math.PI; // mulai dari kiri
        var offset = 0.0;
        foreach (var g in glyphs)
        {
            var arc = offset + (g.WidthIncludingTrailingWhitespace / 2);
            // Arc length divided by the radius gives radians, so the text starts at the left point
            // (angle π) and advances glyph by glyph around the circle.
            var ring = start + (arc / 45);
            var center = new Point(60 + (45 * Math.Cos(ring)), 60 + (45 * Math.Sin(ring)));
            // Shifts the glyph so its horizontal centre and baseline sit at the origin. It then
            // rotates by the ring angle plus π/2 to lay the baseline along the tangent, and moves
            // the glyph onto the circle.
            using (ctx.PushTransform(
                Matrix.CreateTranslation(-g.WidthIncludingTrailingWhitespace / 2, -g.Baseline)
                * Matrix.CreateRotation(ring + Math.PI / 2)
                * Matrix.CreateTranslation(center.X, center.Y)))
            {
                ctx.DrawText(g, new Point(0, 0));
            }
            offset += g.WidthIncludingTrailingWhitespace + extra;
        }
    }

    private void DrawDrops(DrawingContext ctx, IBrush brand)
    {
        var t = _spread;
        if (t <= 0)
        {
            return;
        }
        // The fade stays 1 below Spread 0.6. Above that it comes from Mix with ends 1 and 0.55 and
        // the fraction (t-0.6)/0.4, which is 0 at t=0.6 and 1 at t=1.
        var fade = t < 0.6 ? 1.0 : FennenorKassaView.Mix(1.0, 0.55, (t - 0.6) / 0.4);
        using (ctx.PushOpacity(fade))
        {
            for (var i = 0; i < Drops; i++)
            {
                // Rnd takes the drop index with different second arguments for the angle and the
                // size.
                var angle = FennenorKassaView.Rnd(i, 7) * 2f * Math.PI;
                var rate = 1.4 + (FennenorKassaView.Rnd(i, 8) * 2.6);
                var dist = FennenorKassaView.Mix(50, 58 + (rate * 1.5), t);
                // The drop size grows over the first quarter of Spread and then holds. For
                // example, t=0.1 gives 0.4·rate.
                var dia = rate * Math.Min(1f, t * 4f);
                ctx.DrawEllipse(brand, null,
                    new Point(60 + (Math.Cos(angle) * dist), 60 + (Math.Sin(angle) * dist)), dia, dia);
            }
        }
    }
}
