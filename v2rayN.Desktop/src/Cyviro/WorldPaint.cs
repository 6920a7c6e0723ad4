/*
 * Paints one frame of the layered world. DrawWorld makes a band list that starts with "home" at
 * full weight and adds each scene with its weight. For every band it draws sky, sky light, far
 * line, ground, near line, lit windows and pole, always in that order. Each scene layer's opacity
 * comes from its own window of the band weight, so the layers appear in turn as a scene's weight
 * rises. Home ignores the windows and draws every layer at full strength. Mirrored scenes draw
 * under a horizontal flip. DrawPole reads the frame's per-id spark, lit, rise and flag-in values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro;

// The world drawing: per-scene sky, light, far line, ground, near line, windows and
// the scene's pole, each faded in by the scene's weight.
public static class WorldPaint
{
    /// <summary>
    /// Horizon line: the sky gradient ends here and the ground gradient begins here.
    /// </summary>
    private const double HZ = 56;
    private static readonly Geometry PoleSpark = Svg.Path("M60 34V-40");

    /// <summary>
    /// Maps a band weight through CyviroMath.Smooth over the window a..b; every layer opacity below
    /// comes from this.
    /// </summary>
    private static double Sm(double a, double b, double x) => CyviroMath.Smooth(a, b, x);

    // Draws the sky light, shifted into the fitted sky area when a fit is given.
    private static void DrawLum(DrawingContext dc, WLum lum, bool mirror, WorldSky.SkyFit? sky)
    {
        // Returns early with no transform when no shift is needed.
        var (shx, shy) = WorldSky.Shift(lum, mirror, sky);
        if (shx == 0 && shy == 0) { lum.Draw(dc); return; }
        // Under a mirror transform, world x is negated, so the x shift is negated as well to move
        // the light the intended way on screen.
        using (dc.PushTransform(Mx.T(mirror ? -shx : shx, shy))) lum.Draw(dc);
    }

    /// <summary>Paint the world at the current frame: the home band first, then every
    /// scene band by its weight.</summary>
    public static void DrawWorld(DrawingContext dc, WorldFrame w, PlugArt plugArt,
        WorldSky.SkyFit? sky = null)
    {
        // Home is listed first at weight 1, so every scene band paints over it.
        var bands = new List<(string id, double wt)> { ("home", 1) };
        bands.AddRange(w.Scenes.Select(s => (s.Id, s.W)));
        // Fog at or below 0.01 counts as zero, which turns off the fog dimming branches below.
        double fl = w.Fog > 0.01 ? w.Fog : 0;
        double t = w.T;
        foreach (var (id, wt) in bands)
        {
            var sc = WorldArt.Scene(id);
            bool isHome = id == "home";
            // Home ignores the window; a scene returns Sm over it, so a layer with window
            // 0.24..0.66 stays dark while the weight is low.
            double Seg(double a, double b) => isHome ? 1.0 : Sm(a, b, wt);
            void Mirrored(Action block)
            {
                if (sc.Mirror) using (dc.PushTransform(Mx.S(-1, 1))) block();
                else block();
            }

            // sky
            double sky_ = Seg(0, 0.38);
            // The 0.002 cut-off, used for every layer, skips passes that would be invisible.
            if (sky_ > 0.002)
            {
                // Gradient from y = -290 down to the horizon, a height of 56 + 290 = 346.
                WorldKit.FillRect(dc, -260, -290, 520, HZ - (-290),
                    WorldKit.Vert(-270, HZ, new[] { new Stop(0.0, sc.Sky0), new Stop(0.55, sc.Sky1), new Stop(1.0, sc.Sky2) }, sky_));
                // A solid strip of the top colour, SkyReach tall, continues above the gradient.
                WorldKit.FillRect(dc, -260, -290 - WorldArt.SkyReach, 520, WorldArt.SkyReach, Svg.Solid(sc.Sky0, sky_));
                Stop[] glow = { new(0.0, Svg.WithAlpha(sc.Glow, 0.55)), new(1.0, Svg.WithAlpha(sc.Glow, 0)) };
                // Radial glow centred on the horizon, fading from 0.55 alpha to 0.
                WorldKit.FillRect(dc, -260, HZ - 96, 520, 96, WorldKit.RadAt(0, HZ, 230, 78.2, glow, sky_));
                // arrival pulse: a scene waking as you land washes brighter for a beat
                double arrive = (w.ArriveId == id && !w.Calm)
                    ? 0.9 * Math.Sin(Math.PI * Math.Min(1, w.ArriveK)) : 0;
                // The pulse is 0.9·sin(π·min(1, ArriveK)): it is 0 at the start, 0.9 at ArriveK =
                // 0.5, and 0 again from 1 onward.
                if (arrive > 0.002)
                    WorldKit.FillRect(dc, -260, -80, 520, 80 + HZ,
                        WorldKit.RadAt(0, HZ, 230, 78.2, glow, arrive * sky_));
            }

            // sky light and the scene's own sky drawing
            double lumOp = Seg(0.12, 0.52);
            // Drawing into a layer with one opacity fades the light and the scene's sky drawing
            // together.
            if (lumOp > 0.002) PlugDraw.DrawIntoLayer(dc, lumOp, () => Mirrored(() =>
            {
                var lum = sc.Lum;
                // OverStars decides whether the light goes under or over the scene's sky drawing;
                // a null light draws neither pass.
                if (lum is { OverStars: false }) DrawLum(dc, lum, sc.Mirror, sky);
                sc.Cel(dc, t, w.Calm);
                if (lum is { OverStars: true }) DrawLum(dc, lum, sc.Mirror, sky);
            }));

            // distant line
            double far = Seg(0.24, 0.66);
            if (far > 0.002)
                if (sc.Far is { } farPath && sc.FarFill is { } farFill)
                    PlugDraw.DrawIntoLayer(dc, far, () => Mirrored(() =>
                    {
                        Dc.Fill(dc, farPath, farFill, 1);
                        sc.FarExtra(dc);
                    }));

            // ground, its land gradient, and the reflections of lit windows
            double ground = Seg(0.30, 0.72);
            if (ground > 0.002)
            {
                // A solid ground-end block from y = 190 down, faded by plain alpha outside the
                // layer.
                WorldKit.FillRect(dc, -260, 190, 520, 1000,
                    Svg.Solid(WorldArt.GroundEnd, ground));
                PlugDraw.DrawIntoLayer(dc, ground, () =>
                {
                    // The rect runs 150 units down to y = 206, while the gradient stops at 190 and
                    // overlaps the solid block below.
                    WorldKit.FillRect(dc, -260, HZ, 520, 150,
                        WorldKit.Vert(HZ, 190,
                            new[] { new Stop(0.0, sc.Fill), new Stop(1.0, WorldArt.GroundEnd) }, 1.0));
                    Mirrored(() =>
                    {
                        sc.Ground(dc, t, w.Calm);
                        if (sc.Reflections.Count > 0)
                        {
                            // The alpha base is 0.34 when wet and 0.14 when dry. It is scaled by a
                            // late weight window and by a 0.8–1.0 flicker unless calm. Fog cuts it
                            // by up to 60 %; for example, fl = 0.5 multiplies it by 0.7.
                            double ra = (sc.Wet ? 0.34 : 0.14) * Sm(0.6, 1, wt)
                                * (w.Calm ? 1.0 : 0.8 + 0.2 * Math.Sin(t * 1.7)) * (1 - fl * 0.6);
                            if (ra > 0.002)
                            {
                                // reflections: the window rects flipped downward
                                using (dc.PushTransform(Mx.Chain(Mx.T(0, 114), Mx.S(1, -1))))
                                    foreach (var r in sc.Reflections)
                                        Dc.RectFill(dc, r.X, r.Y, r.W, sc.Wet ? r.H : r.H * 0.7, sc.Win, ra);
                            }
                        }
                    });
                });
            }

            // near line
            double near = Seg(0.36, 0.8);
            if (near > 0.002) PlugDraw.DrawIntoLayer(dc, near, () => Mirrored(() =>
                sc.Near(dc, t, w.Calm)));

            // window buckets (home uses its own life values)
            Mirrored(() =>
            {
                // Each bucket's window starts 0.075 later: k = 0 uses 0.52..0.6 and k = 1 uses
                // 0.595..0.675, so the window groups light one after another.
                for (int k = 0; k < CyviroEngine.WinBuckets; k++)
                {
                    double op = isHome ? w.HomeLife[k] : Sm(0.52 + k * 0.075, 0.6 + k * 0.075, wt);
                    // Fog flickers each bucket at its own rate, 5 + 1.7k. At fl = 1 the factor
                    // swings between 0.45 and 0.05.
                    if (fl > 0 && !isHome) op *= 1 - fl * (0.55 + 0.4 * Math.Max(0, Math.Sin(t * (5 + k * 1.7) + k * 2)));
                    // During an arrival the opacity rises by up to ×1.6, capped at 1. Each bucket
                    // peaks slightly later, by 0.08 in ArriveK·1.4 per bucket.
                    if (w.ArriveId == id && w.ArriveK > 0 && !w.Calm)
                        op = Math.Min(1, op * (1 + 0.6 * Math.Max(0,
                            Math.Sin(Math.PI * Math.Min(1, w.ArriveK * 1.4 - k * 0.08)))));
                    if (op <= 0.002) continue;
                    foreach (var r in sc.Buckets[k]) Dc.RoundRect(dc, r.X, r.Y, r.W, r.H, 0.5, sc.Win, op);
                }
            });

            // the scene's pole, only for scenes set to a side
            if (sc.Side != 0)
            {
                // The pole's window, 0.01..0.12, is the earliest of all, so it shows before the
                // sky.
                double pole = Seg(0.01, 0.12);
                if (pole > 0.002)
                    PlugDraw.DrawIntoLayer(dc, pole, () => DrawPole(dc, sc, id, w, plugArt, wt, fl));
            }
        }
    }

    private static void DrawPole(DrawingContext dc, WScene sc, string id, WorldFrame w,
        PlugArt plugArt, double wt, double fl)
    {
        const double cx = CyviroEngine.PoleX, top = CyviroEngine.PoleTop;
        var rgb = Svg.Rgb("#D9F2EA");
        // Shaft from the horizon up to the pole top, then a knob above it and a short foot line at
        // the horizon.
        Dc.Line(dc, cx, HZ, cx, top, rgb, 1.6, 0.85);
        Dc.Circle(dc, cx, top - 1.6, 2.0, rgb);
        Dc.Line(dc, cx - 5, HZ, cx + 5, HZ, rgb, 1.6, 0.6);

        // connection spark running along the pole
        double cs = w.Spark.TryGetValue(id, out var cspk) ? cspk : -1;
        if (cs >= 0 && cs < 1)
        {
            const double sbH = CyviroEngine.SockY - top;
            // One dash 0.14·sbH long with a gap of sbH, so just one dash is visible; the phase
            // moves with cs, sliding that dash along the path.
            Dc.Stroke(dc, PoleSpark, Svg.Rgb("#FFE3A8"), 2.2, 1, PenLineCap.Round, PenLineJoin.Miter,
                new[] { 0.14 * sbH, 1.0 * sbH }, Svg.DashPhase(0.14 * sbH, 1.0 * sbH, (cs - 0.14) * sbH));
        }

        using (dc.PushTransform(Mx.T(cx, CyviroEngine.SockY)))   // wall plate with the socket
        {
            Dc.RoundRect(dc, -3, -15, 6, 30, 1.5, Svg.Rgb("#1b2420"));
            Dc.RoundRectStroke(dc, -3, -15, 6, 30, 1.5, rgb, 0.6, 0.3);
            // A missing lit entry counts as 0.
            PlugDraw.DrawSocket(dc, plugArt, CyviroEngine.PlugOf[id], sc.Acc, w.Lit.TryGetValue(id, out var lit) ? lit : 0);
        }

        // The stored rise is clamped to 0..1, then scaled by HoistOf of the band weight, so a
        // low-weight scene holds its flag lower.
        double rise = CyviroMath.Clamp(w.Rise.TryGetValue(id, out var rs) ? rs : 0, 0, 1) * CyviroEngine.HoistOf(wt);
        double baseY = CyviroMath.Lerp(CyviroEngine.FlagStart, -39, rise);
        // A missing FlagIn counts as fully shown (1); at 0.002 or less the flag is skipped.
        double fin = CyviroMath.Clamp(w.FlagIn.TryGetValue(id, out var fi) ? fi : 1, 0, 1);
        if (fin <= 0.002) return;
        // Calm frames have no wave. Otherwise the amplitude runs from 0.5 up to 1.8 as the weight
        // rises, and fog raises it by up to 60 %.
        double amp = (w.Calm ? 0 : (0.5 + 1.3 * Sm(0.85, 1, wt))) * (1 + 0.6 * fl);
        const double flagH = CyviroEngine.FlagH, stripW = CyviroEngine.FlagW / 9d;
        PlugDraw.DrawIntoLayer(dc, fin, () =>
        {
            using (dc.PushTransform(Mx.T(cx, baseY)))
                for (int s = 0; s < 9; s++)
                {
                    // u runs from 0 at the hoist to 1 at the last strip, so the strip at the pole
                    // never moves and the free end swings most.
                    double u = s / 8.0;
                    double ss = amp * u * Math.Sin(u * 5.2 - w.T * 5.6);
                    double x = s * stripW;
                    // Each strip is clipped 0.25 wider than its share, so no gaps appear between
                    // neighbouring strips.
                    using (SafeScope.Clip(dc, WorldKit.RectG(x, ss, x + stripW + 0.25, ss + flagH)))
                    {
                        // The whole flag is drawn at 0.8 scale (30×20 becomes 24×16) and shifted
                        // by this strip's offset; the clip keeps only this strip's slice.
                        using (dc.PushTransform(Mx.Chain(Mx.T(0, ss), Mx.S(0.8, 0.8)))) Flags.World(dc, id);
                        // The dark ribbing follows the cosine of the wave phase, is strongest
                        // toward the free end and is clamped off where the cosine is negative.
                        double rib = w.Calm ? 0 : 0.22 * Math.Max(0, Math.Cos(u * 5.2 - w.T * 5.6)) * u * Math.Min(1, amp);
                        if (rib > 0.002) Dc.RectFill(dc, x, ss, stripW + 0.25, flagH, Colors.Black, rib);
                    }
                }
        });
    }
}
