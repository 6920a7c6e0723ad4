/*
 * Renders the plug scene with Avalonia drawing primitives: a small home with its socket, cords
 * running to outlets, plug heads with pins for each plug type, and six socket faceplates.
 * Transforms and opacity are pushed in using blocks, so the caller's context ends each call as it
 * began. Shapes come from a PlugArt instance and sizes go through Mm. Animation values such as
 * lit, morph, pulseU and t arrive as arguments, so nothing is kept between frames. DrawPlugHouse
 * crossfades between two plug types by passing DrawPins calls through DrawIntoLayer.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro;

public static partial class PlugDraw
{
    /// <summary>
    /// Forwards to PlugArt.Mm so the millimetre sizes below can call it without a prefix.
    /// </summary>
    private static double Mm(double v) => PlugArt.Mm(v);

    // 首页小房子与插头：窗灯亮度由 homeWin/plugWin 驱动
    public static void DrawHome(DrawingContext dc, PlugArt art, Color acc, double homeWin, double plugWin)
    {
        // 极简小房子
        Dc.Fill(dc, art.HomeHouse, Svg.Rgb("#0b1a14"), 1.0);
        Dc.Stroke(dc, art.HomeHouse, acc, 1.0, 1.0, PenLineCap.Flat, PenLineJoin.Round);
        Dc.Stroke(dc, art.HomeRoof, Svg.Rgb("#3a5146"), 1.8, 1.0, PenLineCap.Round, PenLineJoin.Round);
        // The house window opacity is homeWin itself, so 0 hides the window and 1 shows it fully.
        Dc.RoundRect(dc, -70.6, 32.6, 5.2, 4.2, 0.8, Svg.Rgb("#FFB25B"), homeWin);

        // 圆头插头
        using ((dc.PushTransform(Mx.T(CyviroEngine.HomeSockX, CyviroEngine.HomeSockY))))
        {
            // Drawn in socket-local coordinates centred on the home socket point, so the faceplate
            // spans -5 to 5 on both axes.
            Dc.RoundRect(dc, -5, -5, 10, 10, 2, Svg.Rgb("#E8EDE9"), 1.0);
            Dc.RoundRectStroke(dc, -5, -5, 10, 10, 2, Svg.Rgb("#9aa59f"), 0.35);
            Dc.Circle(dc, 0, 0, 3.9, Svg.Rgb("#BFC8C2"), 1.0);
            Dc.Circle(dc, 0, 0, 3.1, Svg.Rgb("#16352a"), 1.0);
            Dc.CircleStroke(dc, 0, 0, 3.1, acc, 0.55, 1.0);
            // Only this window stroke follows plugWin; the rest of the plug is always fully
            // opaque.
            Dc.Stroke(dc, art.HomePlugWin, Svg.Rgb("#FFC27A"), 0.45, plugWin, PenLineCap.Flat, PenLineJoin.Round);
        }
    }

    // 一根电线：下垂 → 水平 → 上升到出口；亮起时流动虚线，另有脉冲光斑
    public static void DrawCord(DrawingContext dc, CordOut c, double u, Color acc,
        double lit, double t, double pulseU, bool calm)
    {
        // The path starts 1.2u below the head and curves down to ground level Gy at X1. It runs
        // flat to the larger of X1 and Xg, so a run where Xg lies before X1 gets no backward
        // segment. It then curves up to the exit (Ex, Ey).
        var f = new PathRec();
        f.MoveTo(c.Hx, c.Hy + 1.2 * u);
        f.CubicTo(c.Hx, c.Gy - 2.0 * u, c.X1 - 2 * u, c.Gy, c.X1, c.Gy);
        f.LineTo(Math.Max(c.X1, c.Xg), c.Gy);
        f.CubicTo(c.Xg + (c.Ex - c.Xg) * 0.7, c.Gy, c.Ex, c.Ey + (c.Gy - c.Ey) * 0.55, c.Ex, c.Ey);
        var path = f.ToGeometry();

        // Three passes give the cord depth: a dark 3u outline, a 1.9u body, and a thin
        // 0.35-opacity highlight shifted 0.45u upward.
        Dc.Stroke(dc, path, Svg.Rgb("#06100b"), 3.0 * u, 1.0, PenLineCap.Round, PenLineJoin.Miter);
        Dc.Stroke(dc, path, Svg.Rgb("#5f7d70"), 1.9 * u, 1.0, PenLineCap.Round, PenLineJoin.Miter);
        using (dc.PushTransform(Mx.T(0, -0.45 * u)))
        {
            Dc.Stroke(dc, path, Svg.Rgb("#c9ddd3"), 0.5 * u, 0.35, PenLineCap.Round, PenLineJoin.Miter);
        }

        // When the cord is unlit and has no pulse, only the plain cord is needed, so the length
        // measurement is skipped.
        if (lit <= 0.01 && pulseU < 0) return;
        var total = path.ContourLength;
        // A zero-length path would give zero-length dash patterns, so nothing more is drawn.
        if (total <= 0) return;

        if (lit > 0.01)
        {
            // The dash period is 0.04 of the length (0.012 dash plus 0.028 gap), and the phase
            // wraps within one period. With t=1 the phase is (0.05 % 0.04) * total = 0.01 * total.
            // With calm set the phase stays 0, so the dashes do not move.
            var ph = (calm ? 0 : t) * 0.05 % 0.04 * total;
            Dc.Stroke(dc, path, acc, 0.9 * u, 0.85 * lit, PenLineCap.Round, PenLineJoin.Miter,
                [0.012 * total, 0.028 * total], Svg.DashPhase(0.012 * total, 0.028 * total, ph));
        }
        if (pulseU >= 0)
        {
            // The 0.10 dash plus 1.2 gap is longer than the whole path, so at most one bright
            // segment shows. Its position comes from pulseU as a fraction of the length, offset by
            // the dash length. A negative pulseU turns it off.
            Dc.Stroke(dc, path, Svg.Rgb("#FFE3A8"), 1.6 * u, 1.0, PenLineCap.Round, PenLineJoin.Miter,
                [0.10 * total, 1.2 * total],
                Svg.DashPhase(0.10 * total, 1.2 * total, (pulseU - 0.10) * total));
        }
    }

    // 房子里的插头插脚：按类型绘制，k 控制缩放与淡入
    private static void DrawPins(DrawingContext dc, string type, double k)
    {
        // A zero scale would collapse the transform to nothing, so k at or below zero still draws
        // at a tiny size.
        var s = Math.Max(0.001, k); // 缩放不小于 0.001
        void Dot(double x, double y, double r)
        {
            // Positions are given in millimetres and combined with scale s, so each pin grows and
            // shrinks as k changes.
            using ((dc.PushTransform(Mx.Chain(Mx.T(Mm(x), Mm(y)), Mx.S(s)))))
            {
                Dc.Circle(dc, 0, 0, Mm(r), PlugArt.Pin, 1.0);
                Dc.CircleStroke(dc, 0, 0, Mm(r), PlugArt.Rim, Mm(0.5), 1.0);
                // The small white spot offset up and left by 0.3r gives each round pin a
                // highlight.
                Dc.Circle(dc, Mm(-r * 0.3), Mm(-r * 0.3), Mm(r * 0.35), Colors.White, 0.8);
            }
        }
        switch (type)
        {
            case "F":
                Dot(-9.5, 0, 2.4); Dot(9.5, 0, 2.4);
                // The top and bottom earth clips fade in with k clamped to 0–1 instead of scaling.
                var b = CyviroMath.Clamp(k, 0, 1);
                Dc.RectFill(dc, Mm(-3), Mm(-18.6), Mm(6), Mm(3.6), Svg.Rgb("#0a1510"), b);
                Dc.RectFill(dc, Mm(-2.4), Mm(-17.6), Mm(4.8), Mm(1.6), PlugArt.Pin, b);
                Dc.RectFill(dc, Mm(-3), Mm(15), Mm(6), Mm(3.6), Svg.Rgb("#0a1510"), b);
                Dc.RectFill(dc, Mm(-2.4), Mm(16), Mm(4.8), Mm(1.6), PlugArt.Pin, b);
                break;
            case "B":
                // The two blades have different heights (7.9 and 6.3) and are drawn shifted up 4mm
                // with scale s; the round earth pin sits below them.
                using ((dc.PushTransform(Mx.Chain(Mx.T(0, Mm(-4)), Mx.S(s)))))
                {
                    Dc.RectFill(dc, Mm(5.6), Mm(-3.95), Mm(1.5), Mm(7.9), PlugArt.Pin);
                    dc.DrawRectangle(null, Svg.Pen(Svg.Solid(PlugArt.Rim), Mm(0.4)),
                        new Rect(Mm(5.6), Mm(-3.95), Mm(1.5), Mm(7.9)));
                    Dc.RectFill(dc, Mm(-7.1), Mm(-3.15), Mm(1.5), Mm(6.3), PlugArt.Pin);
                    dc.DrawRectangle(null, Svg.Pen(Svg.Solid(PlugArt.Rim), Mm(0.4)),
                        new Rect(Mm(-7.1), Mm(-3.15), Mm(1.5), Mm(6.3)));
                }
                Dot(0, 8.2, 2.4);
                break;
            case "E":
                Dot(-9.5, 0, 2.4); Dot(9.5, 0, 2.4);
                // The dark earth hole above the pins fades with k clamped to 0–1.
                Dc.Circle(dc, 0, Mm(-9.5), Mm(2), Svg.Rgb("#0a1510"), CyviroMath.Clamp(k, 0, 1));
                break;
            case "L":
                Dot(-11, 0, 2); Dot(0, 0, 2); Dot(11, 0, 2);
                break;
            default:
                // Every other type, including C, U and unknown strings, gets two smaller round
                // pins.
                Dot(-9.5, 0, 2); Dot(9.5, 0, 2);
                break;
        }
    }

    /// <param name="view">0=极简图标 >0=完整插头</param>
    public static void DrawPlugHouse(DrawingContext dc, PlugArt art, Color acc,
        double lit, int view, string type, string type2, double morph)
    {
        Dc.Fill(dc, art.House, PlugArt.Shell);
        Dc.Stroke(dc, art.House, acc, Mm(1.6), 1.0, PenLineCap.Flat, PenLineJoin.Round);
        Dc.Stroke(dc, art.HouseRoof, Colors.White, Mm(1.4), 0.14, PenLineCap.Flat, PenLineJoin.Round);
        if (view > 0)
        {
            // The pins sit 3mm lower than the house outline.
            using ((dc.PushTransform(Mx.T(0, Mm(3)))))
            {
                if (type == type2)
                {
                    DrawPins(dc, type, 1.0);
                }
                else
                {
                    var k = morph;
                    // Morph is split into two halves. At k=0.25, a1=0.5 and a2=0, so the old pins
                    // show at half scale and half opacity. At k=0.5 both are 0 and no pins show.
                    // At k=0.75 the new pins show at half. From k=1 only the new type is visible.
                    var a1 = Math.Max(0, 1 - 2 * k);
                    var a2 = Math.Max(0, 2 * k - 1);
                    // 旧型淡出，新型淡入
                    if (a1 > 0.001) DrawIntoLayer(dc, a1, () => DrawPins(dc, type, Math.Max(0.001, 1 - 2 * k)));
                    if (a2 > 0.001) DrawIntoLayer(dc, a2, () => DrawPins(dc, type2, Math.Max(0.001, 2 * k - 1)));
                }
            }
        }
        else
        {
            Dc.RoundRect(dc, Mm(-6), Mm(-4), Mm(12), Mm(10), Mm(1.5), Svg.Rgb("#0a1510"));
            // The window glow opacity maps lit linearly from 0.25 (lit=0) to 1.0 (lit=1), drawn
            // over a dark base so it never shows the shell behind it.
            Dc.RoundRect(dc, Mm(-6), Mm(-4), Mm(12), Mm(10), Mm(1.5), Svg.Rgb("#FFC27A"), 0.25 + 0.75 * lit);
            Dc.Stroke(dc, art.HouseCross, Svg.Rgb("#2a1a0a"), Mm(1.2), 0.6, PenLineCap.Flat, PenLineJoin.Miter);
            Dc.Line(dc, Mm(-9), Mm(14), Mm(9), Mm(14), Colors.Black, Mm(1.4), 0.35, PenLineCap.Round);
        }
    }

    public static void DrawIntoLayer(DrawingContext dc, double alpha, Action block)
    {
        // Near-full alpha draws directly and skips the cost of an opacity layer.
        if (alpha >= 0.995) { block(); return; }
        // Alpha is clamped to 0–1, and the opacity is popped when the scope is disposed after
        // block runs.
        using (var scope = SafeScope.Opacity(dc, CyviroMath.Clamp01(alpha))) block();
    }

    // 通用插孔：圆孔 + 竖槽 + 旋转后的槽
    private static void UniHole(DrawingContext dc, double x, double y, double ang)
    {
        // Draws a round hole and a vertical slot, plus a copy of the slot rotated by ang, all
        // around the given millimetre point.
        using ((dc.PushTransform(Mx.T(Mm(x), Mm(y)))))
        {
            var g = Svg.Rgb("#020604");
            Dc.Circle(dc, 0, 0, Mm(2.6), g);
            Dc.RoundRect(dc, Mm(-1.0), Mm(-4.3), Mm(2.0), Mm(8.6), Mm(0.6), g);
            using ((dc.PushTransform(Mx.R(ang))))
            {
                Dc.RoundRect(dc, Mm(-1.0), Mm(-4.3), Mm(2.0), Mm(8.6), Mm(0.6), g);
            }
        }
    }

    /// <summary>
    /// W and H are plate size and R is corner radius, all in millimetre units before Mm. Fill and
    /// Edge colour the plate and its outline.
    /// </summary>
    private sealed record Plate(double W, double H, double R, Color Fill, Color Edge);

    private static readonly IReadOnlyDictionary<string, Plate> Plates =
        new Dictionary<string, Plate>
        {
            ["F"] = new(80, 80, 12, Svg.Rgb("#E8EDE9"), Svg.Rgb("#9aa59f")),
            ["B"] = new(70, 80, 8, Svg.Rgb("#EFEBE1"), Svg.Rgb("#a39d8d")),
            ["C"] = new(72, 72, 36, Svg.Rgb("#ECE6DA"), Svg.Rgb("#a29a88")),
            ["E"] = new(80, 80, 12, Svg.Rgb("#EDEFEA"), Svg.Rgb("#9aa59f")),
            ["L"] = new(66, 80, 8, Svg.Rgb("#ECEDE8"), Svg.Rgb("#9fa69f")),
            ["U"] = new(80, 80, 14, Svg.Rgb("#1E2A25"), Svg.Rgb("#00FFA3")),
        };

    // 六款插座：先底板再孔位
    public static void DrawSocket(DrawingContext dc, PlugArt art, string type, Color acc, double lit)
    {
        // The dictionary indexer throws KeyNotFoundException, so type must be one of the six keys
        // in Plates. For that reason the default branch below is reached only for U.
        var spec = Plates[type];
        // A black shadow at 0.35 opacity, offset 1.2 right and 2 down, sits under the plate.
        Dc.RoundRect(dc, Mm(-spec.W / 2 + 1.2), Mm(-spec.H / 2 + 2), Mm(spec.W), Mm(spec.H), Mm(spec.R), Colors.Black, 0.35);
        Dc.RoundRect(dc, Mm(-spec.W / 2), Mm(-spec.H / 2), Mm(spec.W), Mm(spec.H), Mm(spec.R), spec.Fill);
        Dc.RoundRectStroke(dc, Mm(-spec.W / 2), Mm(-spec.H / 2), Mm(spec.W), Mm(spec.H), Mm(spec.R), spec.Edge, Mm(0.8));
        // A top highlight, inset 0.6R from each side and 1.6 below the top edge, is much fainter
        // (0.12) on the dark U plate.
        Dc.Line(dc, Mm(-spec.W / 2 + spec.R * 0.6), Mm(-spec.H / 2 + 1.6), Mm(spec.W / 2 - spec.R * 0.6), Mm(-spec.H / 2 + 1.6),
            Colors.White, Mm(1.2), type == "U" ? 0.12 : 0.6, PenLineCap.Round);

        switch (type)
        {
            case "F":
                Dc.Circle(dc, 0, 0, Mm(19.5), Svg.Rgb("#C4CCC7"));
                Dc.CircleStroke(dc, 0, 0, Mm(19.5), Svg.Rgb("#8d9892"), Mm(1.4));
                Dc.Circle(dc, 0, 0, Mm(17), Svg.Rgb("#D3DAD5"));
                Dc.Circle(dc, Mm(-9.5), 0, Mm(2.6), PlugArt.HoleC); Dc.Circle(dc, Mm(9.5), 0, Mm(2.6), PlugArt.HoleC);
                Dc.RoundRect(dc, Mm(-3.4), Mm(-19.8), Mm(6.8), Mm(4.6), Mm(0.8), Svg.Rgb("#B9BEB8"));
                Dc.RoundRectStroke(dc, Mm(-3.4), Mm(-19.8), Mm(6.8), Mm(4.6), Mm(0.8), Svg.Rgb("#6f7671"), Mm(0.6));
                Dc.RoundRect(dc, Mm(-3.4), Mm(15.2), Mm(6.8), Mm(4.6), Mm(0.8), Svg.Rgb("#B9BEB8"));
                Dc.RoundRectStroke(dc, Mm(-3.4), Mm(15.2), Mm(6.8), Mm(4.6), Mm(0.8), Svg.Rgb("#6f7671"), Mm(0.6));
                break;
            case "B":
                Dc.Fill(dc, art.SockB, Svg.Rgb("#E3DED2"));
                Dc.Stroke(dc, art.SockB, Svg.Rgb("#b3ad9e"), Mm(0.8));
                Dc.RoundRect(dc, Mm(-7.35), Mm(-7.95), Mm(2), Mm(7.9), Mm(0.4), PlugArt.HoleC);
                Dc.RoundRect(dc, Mm(5.35), Mm(-7.15), Mm(2), Mm(6.3), Mm(0.4), PlugArt.HoleC);
                Dc.Fill(dc, art.SockBEarth, PlugArt.HoleC);
                break;
            case "C":
                Dc.Circle(dc, 0, 0, Mm(21), Svg.Rgb("#DCD4C4"));
                Dc.CircleStroke(dc, 0, 0, Mm(21), Svg.Rgb("#9e9582"), Mm(1.2));
                Dc.Circle(dc, 0, 0, Mm(18.5), Svg.Rgb("#E6DFD1"));
                Dc.Circle(dc, Mm(-9.5), 0, Mm(2.2), PlugArt.HoleC); Dc.Circle(dc, Mm(9.5), 0, Mm(2.2), PlugArt.HoleC);
                Dc.Circle(dc, 0, 0, Mm(1.2), Svg.Rgb("#b8ae99"));
                break;
            case "E":
                Dc.Circle(dc, 0, 0, Mm(19.5), Svg.Rgb("#C9D0CB"));
                Dc.CircleStroke(dc, 0, 0, Mm(19.5), Svg.Rgb("#8d9892"), Mm(1.4));
                Dc.Circle(dc, 0, 0, Mm(17), Svg.Rgb("#D6DCD8"));
                Dc.Circle(dc, Mm(-9.5), 0, Mm(2.6), PlugArt.HoleC); Dc.Circle(dc, Mm(9.5), 0, Mm(2.6), PlugArt.HoleC);
                Dc.Circle(dc, 0, Mm(-9.5), Mm(2.2), PlugArt.Pin);
                Dc.CircleStroke(dc, 0, Mm(-9.5), Mm(2.2), PlugArt.Rim, Mm(0.5));
                break;
            case "L":
                Dc.RoundRect(dc, Mm(-22), Mm(-12), Mm(44), Mm(24), Mm(6), Svg.Rgb("#D9DDD8"));
                Dc.RoundRectStroke(dc, Mm(-22), Mm(-12), Mm(44), Mm(24), Mm(6), Svg.Rgb("#8d9892"), Mm(1));
                Dc.Circle(dc, Mm(-11), 0, Mm(2.3), PlugArt.HoleC);
                Dc.Circle(dc, 0, 0, Mm(2.3), PlugArt.HoleC);
                Dc.Circle(dc, Mm(11), 0, Mm(2.3), PlugArt.HoleC);
                break;
            default: // U 通用：高亮板 + 三角错位插孔
                Dc.RoundRect(dc, Mm(-24), Mm(-20), Mm(48), Mm(40), Mm(9), Svg.Rgb("#0E1814"));
                Dc.RoundRectStroke(dc, Mm(-24), Mm(-20), Mm(48), Mm(40), Mm(9), acc, Mm(0.9), 0.55);
                UniHole(dc, -9.5, -4, 30);
                UniHole(dc, 9.5, -4, -30);
                UniHole(dc, 0, 10.5, 0);
                break;
        }
        // 底部小圆标记（C 型除外）
        if (type != "C")
        {
            // The marker sits 6mm above the plate's bottom edge, so taller plates place it lower.
            Dc.CircleStroke(dc, 0, Mm(spec.H / 2 - 6), Mm(1.6), spec.Edge, Mm(0.6));
        }
        if (lit > 0.001)
        {
            // The lit ring has a radius of 24mm around the centre, and its opacity is capped at 1
            // for lit values above 1.
            Dc.CircleStroke(dc, 0, 0, Mm(24), acc, Mm(1.6), Math.Min(1.0, lit));
        }
    }
}
