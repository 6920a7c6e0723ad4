/*
 * Builds three country night scenes as WScene values: Finland, USA and Kazakhstan. Each builder
 * seeds an Rng32, draws stars, lit windows and any ground sparkles from it, and builds its
 * geometries once with the shared helpers in WorldArt. The drawing lambdas handed to WScene
 * capture that prebuilt data and only read it per frame. Time t drives the Finland aurora's
 * stretch and fade, the USA torch flicker and water shimmer, and the red beacons. When calm is
 * true, each of these holds a fixed value instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro;

public static partial class WorldArt
{
    /// <summary>Finlandia: la aurora ondula sobre la catedral y la nieve; la ciudad no se mueve.</summary>
    private static WScene Finland()
    {
        // Builds one closed aurora band. The top edge is a sine wave around y = bas. The second
        // edge sits hgt × (0.2 to 1.0) higher at each point. The outline runs out along the top
        // edge and back along the other, so the band never self-intersects.
        static WRibbon Ribbon(double bas, double amp, double ph, double hgt, bool a)
        {
            var pts = new List<(double X, double Y)>();
            var lo = new List<(double X, double Y)>();
            // Indices 0..24 give 25 points from x = -240 to x = 240 in steps of 20, spanning the
            // full scene width.
            for (int i = 0; i <= 24; i++)
            {
                double x = -240 + i * 20;
                double y = bas + amp * Math.Sin(i * .42 + ph);
                pts.Add((x, y));
                // The factor .6 + .4·sin ranges from 0.2 to 1.0, so with hgt = 70 the band is
                // between 14 and 70 units thick along its length.
                lo.Add((x, y - hgt * (.6 + .4 * Math.Sin(i * .31 + ph * 2))));
            }
            var b = new SvgB();
            for (int i = 0; i < pts.Count; i++)
                if (i == 0) b.M(F1(pts[i].X), F1(pts[i].Y)); else b.L(F1(pts[i].X), F1(pts[i].Y));
            // Walking the second edge in reverse joins the last top point to the last offset
            // point, which closes the ribbon as one loop.
            for (int i = lo.Count - 1; i >= 0; i--)
                b.L(F1(lo[i].X), F1(lo[i].Y));
            b.Z();
            return new WRibbon(bas, ph, b.Build(), a);
        }
        // All the random layout comes from this one stream, in order: stars, then windows, then
        // flakes. Reordering these calls changes every later value.
        var rnd = new Rng32(41);
        var st = Stars(rnd, 40, -265, -40);
        // Bl reads the arguments as (x, width, height) triples, giving four blocks standing on HZ.
        var bl = Bl(-178, 26, 30, 36, 20, 18, 92, 22, 24, 122, 24, 30);
        var wins = WindowsIn(bl, rnd, .55);
        // Hand-placed windows on the cathedral walls, added after the random ones. Each has width
        // 2.2, height 4 and a tone set explicitly instead of drawn.
        wins.AddRange(new[] { new WWin(-84, 20, 2.2, 4, 3), new WWin(-77, 20, 2.2, 4, 4), new WWin(-47, 20, 2.2, 4, 4),
                              new WWin(-40, 20, 2.2, 4, 5), new WWin(-63.6, 30, 3.2, 6, 3) });
        var flakes = new List<WFlake>();
        for (int i = 0; i < 30; i++)
        {
            // With Next in 0..1, flakes span x -236..236 and y 59..89, which lies below the
            // horizon inside the band drawn by the last layer.
            double x = F1(-236 + rnd.Next() * 472), y = F1(59 + rnd.Next() * 30);
            double o = CyviroAnim.F2(.20 + rnd.Next() * .50);
            flakes.Add(new WFlake(x, y, o));
        }
        var acc = Svg.Rgb("#8FDCFF");
        // The F1 prefix selects the nonzero fill rule, so the overlapping sub-shapes (base, walls,
        // drum, dome, cross and side domes) fill as one solid union.
        Geometry cat = Svg.Path("F1 M-104 56L-96 42H-28L-20 56Z M-88 42V12H-36V42Z M-80 12L-62 0L-44 12Z M-71 0V-12H-53V0Z M-75 -12a13 15 0 0 1 26 0Z M-63.2 -27V-34H-60.8V-27Z M-65 -31.5H-59V-29.5H-65Z M-90 12V2H-80V12Z M-91 2a6 6 0 0 1 12 0Z M-44 12V2H-34V12Z M-45 2a6 6 0 0 1 12 0Z");
        var snow = BlocksP(bl);
        var mounds = new[] { -232, -214, -196, -150, -130, 150, 168, 190, 212, 232 };
        for (int i = 0; i < mounds.Length; i++)
        {
            // Since i·5 mod 4 equals i mod 4, the mound sizes cycle 30, 39, 48, 57. For example, i
            // = 1 gives roof = 39, a mound about 36 wide rising about 24 units above HZ.
            double x = mounds[i], roof = 30 + (i * 5 % 4) * 9.0;
            snow.M(F1(x - roof * .46), HZ).Q(F1(x - roof * .30), F1(HZ - roof * .52), F1(x - roof * .02), F1(HZ - roof * .50))
                .Q(F1(x + roof * .26), F1(HZ - roof * .62), F1(x + roof * .46), HZ).Z();
        }
        // The mounds share the block builder, so the whole snowy foreground is one geometry that
        // gets a single rim treatment.
        var near = snow.Build();
        var hills = Svg.Path("F1 M-240 56V36Q-170 20 -110 34T20 30T150 26T240 34V56Z");
        // Two ribbons use the green gradient (A = true) and one uses the violet gradient.
        var ribbons = new[] { Ribbon(-118, 16, .4, 70, true), Ribbon(-168, 12, 2.1, 56, false), Ribbon(-84, 9, 4, 36, true) };
        var auroraStops = new[] { new Stop(0, Svg.Rgb("#9a6bff", 0)), new Stop(.45, Svg.Rgb("#3bd6a8", .22)), new Stop(1, Svg.Rgb("#59FFC8", .55)) };
        var hot = new[] { new Stop(0, Svg.Rgb("#b57cff", 0)), new Stop(.4, Svg.Rgb("#b57cff", .16)), new Stop(1, Svg.Rgb("#7affd9", .4)) };
        return new WScene("fi",
            Svg.Rgb("#020714"), Svg.Rgb("#05173a"), Svg.Rgb("#0b3550"), Svg.Rgb("#59FFC8"), acc, Svg.Rgb("#050c18"),
            Svg.Rgb("#FFE3B0"), 1, false,
            st,
            (dc, t, calm) =>
            {
                DrawStars(dc, st, t, calm);
                for (int i = 0; i < ribbons.Length; i++)
                {
                    var r = ribbons[i];
                    // Per-ribbon speed and phase come from the index. Stretch stays within 1 ±
                    // 0.12 and opacity within 0.5..1, and both are fixed at 1 in calm mode.
                    double amp = calm ? 1 : 1 + .12 * Math.Sin(t * (.5 + i * .17) + i);
                    double o = calm ? 1 : .75 + .25 * Math.Sin(t * (.7 + i * .23) + i * 2);
                    // The gradient spans the path's untransformed bounds, read before the stretch,
                    // so its colours move with the ribbon.
                    var rect = r.Path.Bounds;
                    // Translating by Base, scaling, then translating back stretches the ribbon
                    // about its own line y = Base rather than about y = 0.
                    using (dc.PushTransform(Mx.Chain(Mx.T(0, r.Base), Mx.S(1, amp), Mx.T(0, -r.Base))))
                        Dc.Fill(dc, r.Path, WorldKit.Vert(rect.Top, rect.Bottom, r.A ? auroraStops : hot, o));
                }
            },
            hills, Svg.Rgb("#0a1e33"), _ => { },
            (dc, _, _) =>
            {
                Rim(dc, near, Svg.Rgb("#050c18"), acc);
                Rim(dc, cat, Svg.Rgb("#0b1a2a"), Svg.Rgb("#B9ECFF"), 1.2);
            },
            wins,
            (dc, _, _) =>
            {
                // A translucent 26-unit ground band below the horizon. The flakes are painted
                // after it so they sit on top.
                Dc.RectFill(dc, -240, HZ, 480, 26, Svg.Rgb("#1c3a52"), .55);
                foreach (var f in flakes)
                    Dc.Circle(dc, f.X, f.Y, .7, Svg.Rgb("#dff4ff"), f.O);
            },
            false, null);
    }

    /// <summary>EE. UU.: la Estatua de la Libertad con su antorcha, un rascacielos con luz de situación y la bahía.</summary>
    private static WScene Usa()
    {
        var rnd = new Rng32(53);
        // Fourteen (x, width, height) blocks forming the skyline on both sides.
        var bl = Bl(-238, 22, 64, -212, 20, 44, -136, 22, 92, -112, 20, 70, -96, 18, 54, -58, 16, 30, -34, 14, 22,
            80, 20, 74, 100, 22, 110, 124, 24, 84, 150, 22, 126, 174, 26, 96, 202, 20, 72, 222, 18, 104);
        var st = Stars(rnd, 26, -265, -120);
        // The two extra blocks match the hand-drawn skyscraper body at x 46..74, so it gets lit
        // windows even though its outline comes from the path added below.
        var wins = WindowsIn(bl.Concat(Bl(46, 28, 58, 50, 20, 16)), rnd, .5);
        // 24 ripples, each 3..11 wide, with opacity 0.12..0.42.
        var ripples = Ripples(rnd, 24, 3, 8, .12, .30); /* la bahía */
        var acc = Svg.Rgb("#9DB8FF");
        Geometry liberty = Svg.Path("F1 M-184 56L-180 22H-156L-152 56Z M-176 22L-174 -6H-162L-160 22Z M-172 -6V-16H-164V-6Z M-169.5 -16a3.5 3.5 0 1 1 3 0Z M-163 -11L-156 -34L-154 -33L-160 -9Z M-174 -14L-171 -20L-168 -21L-165 -20L-162 -14Z");
        var near = BlocksP(bl).Add("M46 56V-6H50V-22H54V-36H57V-48H63V-36H66V-22H70V-6H74V56Z M59.2 -48V-84H60.8V-48Z").Build();
        var horizon = BlocksP(Bl(-240, 26, 80, -206, 20, 110, -180, 24, 66, -90, 26, 86, -20, 22, 70, 20, 30, 96, 70, 22, 130,
                                 110, 28, 100, 160, 26, 140, 196, 30, 90, 226, 14, 120)).Build();
        var lit = new[] { new Stop(0, Svg.Rgb("#FFB25B", .7)), new Stop(1, Svg.Rgb("#FFB25B", 0)) };
        // The torch sits just above the raised arm of the statue path. The beacon (tx, ty) sits
        // just above the skyscraper's antenna tip at y = -84.
        const double torchx = -155, torchy = -37;
        const double tx = 60, ty = -86;
        return new WScene("us",
            Svg.Rgb("#02030d"), Svg.Rgb("#0a1236"), Svg.Rgb("#232f6c"), Svg.Rgb("#FF5A6E"), acc, Svg.Rgb("#04050d"),
            Svg.Rgb("#FFE08A"), 1, true,
            st, (dc, t, calm) => DrawStars(dc, st, t, calm), horizon, Svg.Rgb("#121a42"), _ => { },
            (dc, t, calm) =>
            {
                Rim(dc, near, Svg.Rgb("#04050d"), acc);
                Rim(dc, liberty, Svg.Rgb("#062a2a"), Svg.Rgb("#7FF3D6"));
                // The product of two sines at different rates gives an irregular flicker of up to
                // ±0.5 on a 3.6 flame height.
                double flame = calm ? 3.6 : 3.6 + .5 * Math.Sin(t * 9) * Math.Sin(t * 3.1);
                Dc.Ellipse(dc, torchx, torchy, 2.6, flame, Svg.Rgb("#FFB25B"), 1);
                Dc.Circle(dc, torchx, torchy, 8, WorldKit.RadAt(torchx, torchy, 8, 8, lit, .8));
                Dc.Circle(dc, tx, ty, 1.8, Svg.Rgb("#FF4A4A"), Blink(t, calm));
            },
            wins,
            (dc, t, calm) =>
            {
                Dc.RectFill(dc, -240, HZ, 480, 40, Svg.Rgb("#0c1640"), .65);
                // The shimmer factor runs between 0.5 and 1 and scales every ripple's own opacity
                // together.
                double a = calm ? 1 : .75 + .25 * Math.Sin(t * 1.3);
                foreach (var r in ripples)
                    Dc.Line(dc, r.X, r.Y, r.X + r.W, r.Y, Svg.Rgb("#FFE08A"), 1, r.O * a, PenLineCap.Round);
            },
            true, null);
    }

    /// <summary>Kazajistán: montañas nevadas, una torre de celosía con luz de situación y el sol de oro.</summary>
    private static WScene Kazakhstan()
    {
        var rnd = new Rng32(67);
        var st = Stars(rnd, 16, -265, -150);
        var bl = Bl(-238, 30, 26, -204, 24, 36, -176, 30, 22, -140, 26, 30, -100, 30, 20, -48, 14, 16, 36, 12, 14, 140, 30, 28, 176, 26, 36, 208, 30, 24);
        var wins = WindowsIn(bl, rnd, .45);
        var acc = Svg.Rgb("#43E3F2");
        // The first ridge point equals the L(-240, -10) start below, which is why the loop skips
        // it.
        var ridge = new[] { (-240, -10), (-200, -40), (-170, -20), (-130, -78), (-90, -34), (-60, -52), (-20, -10), (20, -62), (60, -98), (100, -44), (140, -70), (180, -30), (210, -50), (240, -20) };
        var rb = new SvgB().M(-240, HZ).L(-240, -10);
        foreach (var (ax, ay) in ridge.Skip(1)) rb.L(ax, ay);
        Geometry snowFill = rb.L(240, HZ).Z().Build();
        var snowCaps = new SvgB();
        // Snow caps on seven of the peaks. Each is a jagged cap reaching up to 19 units below the
        // summit.
        foreach (var (ax, ay) in new[] { (-200, -40), (-130, -78), (-60, -52), (20, -62), (60, -98), (140, -70), (210, -50) })
            snowCaps.M(ax, ay).L(ax - 13, ay + 17).L(ax - 5, ay + 12).L(ax, ay + 19).L(ax + 6, ay + 12).L(ax + 14, ay + 17).Z();
        Geometry snow = snowCaps.Build();
        var lattice = new SvgB();
        for (int i = 0; i < 9; i++)
        {
            // Nine stacked sections, each 13 tall, rise from HZ to y = -61. The half-width shrinks
            // by 1.05 per step. For example, i = 0 has ty = 56, by = 43, wt = 10 and wb = 8.95,
            // giving an X from 52 to 70.95. Each section draws one crossing pair of diagonals.
            double ty = HZ - i * 13, by = ty - 13, wt = 10 - i * 1.05, wb = 10 - (i + 1) * 1.05;
            lattice.M(F1(62 - wt), ty).L(F1(62 + wb), by).M(F1(62 + wt), ty).L(F1(62 - wb), by);
        }
        Geometry latticeLines = lattice.Build();
        var near = BlocksP(bl).Add("M52 56L60.6 -66H63.4L72 56Z M60 -66H64V-72H60Z M61.3 -72V-104H62.7V-72Z").Build();
        var sun = new[] { new Stop(0, Svg.Rgb("#FEC50C", .45)), new Stop(1, Svg.Rgb("#FEC50C", 0)) };
        // The sun glow has radius 46 and fades to transparent. Body = 19 matches the solid inner
        // disk.
        var sunLum = new WLum(-150, -128, 46, true, dc =>
        {
            Dc.Circle(dc, -150, -128, 46, WorldKit.RadAt(-150, -128, 46, 46, sun, 1));
            Dc.Circle(dc, -150, -128, 19, Svg.Rgb("#FFD95A"), .85);
        }) { Body = 19 };
        return new WScene("kz",
            Svg.Rgb("#031418"), Svg.Rgb("#073d48"), Svg.Rgb("#1d6f6c"), Svg.Rgb("#FEC50C"), acc, Svg.Rgb("#03121a"),
            Svg.Rgb("#FFD36B"), 1, true,
            st, (dc, t, calm) => DrawStars(dc, st, t, calm), snowFill, Svg.Rgb("#0b3540"), dc => Dc.Fill(dc, snow, Svg.Rgb("#E8FBFF"), .55),
            (dc, t, calm) =>
            {
                Rim(dc, near, Svg.Rgb("#03121a"), acc);
                Dc.Stroke(dc, latticeLines, acc, .7, .55, PenLineCap.Flat, PenLineJoin.Miter);
                // The beacon sits just above the mast tip at y = -104.
                Dc.Circle(dc, 62, -106, 1.8, Svg.Rgb("#FF4A4A"), Blink(t, calm));
            },
            wins, Nothing, false, sunLum);
    }
}
