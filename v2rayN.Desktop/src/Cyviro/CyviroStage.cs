using System.Globalization;
using Avalonia;
using Avalonia.Media;
using v2rayN.Desktop.Base;
using v2rayN.Desktop.Views.Cyviro;

namespace v2rayN.Desktop.Views;

/// <summary>
/// The companion's stage on the home screen: steps its <see cref="CyviroHomeKeep"/> each frame,
/// lays the round world out from its bounds and draws the frame the keep publishes — world,
/// dust, shadow, cord and plug, figure, bubble and the island pill.
/// </summary>
public sealed class CyviroStage : CyviroCanvas
{
    private readonly PlugArt _plugArt = new();
    private readonly CyviroArt _art = new();
    private readonly FxArt _fx = new();
    private readonly FxHooks _hooks = new() { FlagDrawer = (dc, id) => Flags.Island(dc, id) };

    public CyviroHomeKeep Keep { get; init; } = CyviroHomeKeep.Shared;

    private const double IslandGap = 10;

    /// <summary>
    /// The world is a ball of radius R = 0.3614 B; the board's top (0.46 B above the centre) stays
    /// below the island's tallest pill, and the ball's bottom inside the stage.
    /// </summary>
    public static CyviroHomeKeep.StageLayout LayoutOf(Size s)
    {
        // The board's top sits below the island's tallest pill, with the gap above it and 8 more
        // pixels under it.
        var top = IslandGap + IslandEngine.Normal.HTall + 8;
        // B is the largest size that fits both the ball and the board above it (0.46 + 0.3614 =
        // 0.8214 B), with a 2% margin, capped at 1.1 × width. With top = 60 on a 400 px stage, B =
        // 340 / 0.8214 × 0.98 ≈ 405.6. It is 0 when the stage is shorter than top.
        var b = System.Math.Max(0, System.Math.Min(s.Width * 1.1, (s.Height - top) / (0.46 + 0.3614) * 0.98));
        // Placing the centre 0.46 B below top puts the board's top exactly on top.
        return new CyviroHomeKeep.StageLayout(s.Width, s.Height, b, s.Width / 2, top + 0.46 * b, s.Height, IslandGap);
    }

    protected override void Step(double dt)
    {
        // A stage with no size gets no layout, so the keep is not stepped.
        if (Bounds.Width <= 0 || Bounds.Height <= 0) return;
        Keep.Step(dt, LayoutOf(Bounds.Size));
    }

    public override void Render(DrawingContext dc)
    {
        // The first render can come before any step, so a zero-time step publishes a frame without
        // advancing the world.
        if (Keep.Frame is null && Bounds.Width > 0 && Bounds.Height > 0) Keep.Step(0, LayoutOf(Bounds.Size));
        if (Keep.Frame is { } f) Draw(dc, f, Keep.IslandFrame, Keep);
    }

    private void Draw(DrawingContext dc, CyviroFrame f, IslandEngine.Frame isl, CyviroHomeKeep keep)
    {
        var g = f.Geo;
        var ball = new EllipseGeometry(new Rect(g.Cx - g.R, g.Cy - g.R, 2 * g.R, 2 * g.R));
        // Everything up to the bubble is clipped to the ball. The ring and the island are drawn
        // after the clip ends, so they can reach outside it.
        using (SafeScope.Clip(dc, ball))
        {
            // The world and the plug's home are drawn in unit space, centred on the ball and
            // scaled by U.
            using (dc.PushTransform(Mx.Chain(Mx.T(g.Cx, g.Cy), Mx.S(g.U))))
            {
                WorldPaint.DrawWorld(dc, f.World, _plugArt, WorldSky.SkyOf(g));
            }

            DrawDust(dc, f.Dust);
            Dc.Ellipse(dc, f.ShadowX, f.ShadowY, f.ShadowRx, f.ShadowRy, Colors.Black, 0.35);

            var p = f.Plug;
            PlugDraw.DrawCord(dc, p.Cord, g.U, p.Col, p.Lit, f.World.T, p.PulseU, f.World.Calm);
            using (dc.PushTransform(Mx.Chain(Mx.T(g.Cx, g.Cy), Mx.S(g.U))))
            {
                PlugDraw.DrawHome(dc, _plugArt, p.Col, p.HomeWin, p.PlugWin);
            }
            using (dc.PushTransform(Mx.Chain(Mx.T(p.Plug.X, p.Plug.Y), Mx.S(p.Plug.Sx * p.Plug.K * g.U, p.Plug.K * g.U))))
            {
                PlugDraw.DrawPlugHouse(dc, _plugArt, p.Col, p.Lit, p.Plug.View, p.Type, p.Type2, p.Plug.Morph);
            }

            // The figure's flag hook is set from this frame before the figure draws.
            _hooks.Flag = f.Flag;
            var xf = f.Frame;
            using (dc.PushTransform(Mx.Chain(Mx.T(xf.X0, xf.Y0), Mx.S(xf.Sx, xf.Sy), Mx.T(-32, -xf.AnchorY))))
            {
                CyviroFigure.Draw(dc, f.Pose, f.Col, _art, _fx, _hooks);
            }

            DrawBubble(dc, f.Bubble, f.Col, keep.IslandShown?.Text);
        }
        Dc.CircleStroke(dc, g.Cx, g.Cy, g.R, f.Ring, g.Rw, f.RingA);
        DrawIsland(dc, isl);
    }

    private static void DrawDust(DrawingContext dc, DustFrame d)
    {
        dc.DrawEllipse(Svg.Radial(0.5, 0.5, 0.5, [new Stop(0, Svg.Rgb("#FFE3A8", 0.5)), new Stop(1, Svg.Rgb("#FFE3A8", 0))], d.SunA),
            null, new Point(d.SunCx, d.SunCy), d.SunRx, d.SunRy);
        foreach (var m in d.Dots) Dc.Circle(dc, m[0], m[1], m[2], Svg.Rgb("#FFE3A8"), m[3]);
    }

    private static FormattedText Text(string s, double size, Color c) =>
        new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Typeface.Default, size, new SolidColorBrush(c));

    private static void DrawBubble(DrawingContext dc, BubbleFrame b, Color acc, IslandEngine.TextSpec? text)
    {
        // The bubble's text comes from the island, so without island text there is no bubble.
        // Near-zero alpha is skipped as well.
        if (b.A <= 0.003 || text is null) return;
        using (SafeScope.Opacity(dc, b.A))
        using (dc.PushTransform(Mx.Chain(Mx.T(b.Cx, b.Cy), Mx.S(b.K), Mx.T(-b.Cx, -b.Cy))))
        {
            var w = CyviroEngine.BubW; var h = CyviroEngine.BubH;
            var tail = new PathRec();
            // The tail's base starts 1 px inside the box, and the box is drawn over it afterwards,
            // so no seam shows.
            tail.MoveTo(b.TipX - 6, b.Y + h - 1);
            tail.LineTo(b.TipX, b.TipY);
            tail.LineTo(b.TipX + 6, b.Y + h - 1);
            tail.Close();
            var tg = tail.ToGeometry();
            Dc.Fill(dc, tg, Svg.Rgb("#0b1a14"));
            Dc.Stroke(dc, tg, acc, 1.2, 0.8);
            Dc.RoundRect(dc, b.X, b.Y, w, h, 14, Svg.Rgb("#0b1a14"));
            Dc.RoundRectStroke(dc, b.X, b.Y, w, h, 14, acc, 1.2, 0.8);
            var ft = Text(text.B is null ? text.A : text.A + " " + text.B, 12, Colors.White);
            ft.MaxTextWidth = w - 16;
            ft.TextAlignment = TextAlignment.Center;
            dc.DrawText(ft, new Point(b.X + 8, b.Y + (h - ft.Height) / 2));
        }
    }

    private static void DrawIsland(DrawingContext dc, IslandEngine.Frame i)
    {
        // A pill 0.5 px high or less is not drawn.
        if (!i.Shown || i.H <= 0.5) return;
        var acc = Svg.Rgb(i.StageNow == IslandEngine.Stage.Connected ? CyviroEngine.ColGreen : CyviroEngine.ColBlue);
        using (SafeScope.Opacity(dc, i.A))
        {
            var pill = Squircle.Path(i.X, i.Y, i.W, i.H, Squircle.IslR(i.H));
            Dc.Fill(dc, pill, Colors.Black);
            Dc.Stroke(dc, pill, acc, 1, 0.5);
            // the server's flag in a round icon that glances at the companion
            var r = i.IcoH / 2;
            using (SafeScope.Clip(dc, new EllipseGeometry(new Rect(i.IcoX - r, i.IcoY - r, 2 * r, 2 * r))))
            using (dc.PushTransform(Mx.Chain(Mx.T(i.IcoX - r * 1.5 + i.LookX * r * 0.2, i.IcoY - r + i.LookY * r * 0.2), Mx.S(r * 3 / 30, r * 2 / 20))))
            {
                Flags.Island(dc, i.Server);
            }
            Dc.CircleStroke(dc, i.IcoX, i.IcoY, r, acc, 1, 0.8);
            if (i.Text is { } t && i.TextA > 0.01)
            {
                var ft = Text(t.B is null ? t.A : t.A + " " + t.B, 13, Colors.White);
                // The text starts after the icon (one pill height in) and leaves 12 px on the
                // right. The floor of 1 keeps the width positive on a narrow pill.
                ft.MaxTextWidth = System.Math.Max(1, i.W - i.H - 12);
                ft.MaxLineCount = 2;
                using (SafeScope.Opacity(dc, i.TextA))
                    dc.DrawText(ft, new Point(i.X + i.H, i.Y + (i.H - ft.Height) / 2));
            }
        }
    }
}
