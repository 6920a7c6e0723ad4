using System;
using Avalonia;
using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro;

// Per-scene sky placement: the sky light is shifted to fit inside the visible sky
// area and pushed down out of the island's area when it would overlap it.
public static class WorldSky
{
    /// <summary>
    /// Screen pixels, applied the same on every side of the fitted sky.
    /// </summary>
    public const double Margin = 12;      // equal around the fit
    public const double FadeH = 90d;      // fade height above the land

    /// <summary>The visible sky area and the island's guarded area, in world units.</summary>
    public sealed record SkyFit(Rect Sky, Rect Island);

    public static SkyFit? SkyOf(CyviroEngine.Geo g)
    {
        // No fit when fitting is off or the geometry has no size; callers then draw the light
        // unshifted.
        if (!g.FitSky || g.U <= 0 || g.W <= 0) return null;
        double k = g.U;
        // Screen edges are converted to world units: subtract the centre, then divide by the scale
        // U.
        double xLeft = (Margin - g.Cx) / k,
            xRight = (g.W - Margin - g.Cx) / k,
            yNear = (Margin - g.Cy) / k,
            yFar = (g.BotTop - FadeH - Margin - g.Cy) / k;

        // The island's half width is half of the view width less 20, capped at 256 pixels, in
        // world units.
        double right = Math.Min(256, g.W - 20) / 2 / k;
        double yGuardedFar = (Margin + IslandEngine.Normal.HTall + 8 - g.Cy) / k;
        return new SkyFit(
            new Rect(xLeft, yNear, Math.Max(0, xRight - xLeft), Math.Max(0, yFar - yNear)),
            new Rect(-right, -g.Cy / k - 1, 2 * right, Math.Max(0, yGuardedFar + g.Cy / k + 1)));
    }

    public static (double Shx, double Shy) Shift(WLum lum, bool mirror, SkyFit? fit)
    {
        if (fit is not { } f) return (0, 0);
        var s = f.Sky;
        double cx0 = mirror ? -lum.Cx : lum.Cx;
        double shx = Fit(cx0, lum.Reach, s.Left, s.Right);
        double shy = Fit(lum.Cy, lum.Reach, s.Top, s.Bottom);
        double x = cx0 + shx, y = lum.Cy + shy;
        var is_ = f.Island;
        double px = Math.Clamp(x, is_.Left, is_.Right), py = Math.Clamp(y, is_.Top, is_.Bottom);
        // Pushing happens only when the nearest point of the island rect lies within the light's
        // body radius.
        if ((x - px) * (x - px) + (y - py) * (y - py) < lum.Body * lum.Body)
        {
            // The light moves down just enough to clear the island by its body, but no lower than
            // keeps its reach inside the sky.
            double add = Math.Min(Math.Max(0, is_.Bottom + lum.Body - y), s.Bottom - lum.Reach - y);
            shy += Math.Max(0, add);
        }
        return (shx, shy);
    }

    private static double Fit(double c, double r, double lo, double hi)
    {
        // When the span is smaller than the light's diameter, the light is centred in it instead
        // of clamped to one edge.
        if (hi - lo < 2 * r) return (lo + hi) / 2 - c;
        if (c - r < lo) return lo + r - c;
        if (c + r > hi) return hi - r - c;
        return 0;
    }

    /// <summary>Light centre, reach and body in screen coordinates — only for scenes
    /// with a sky light.</summary>
    public static (double X, double Y, double Reach, double Body)? LumOnLayer(string id, CyviroEngine.Geo g)
    {
        var sc = WorldArt.Scene(id);
        if (sc.Lum is not { } lum) return null;
        var (shx, shy) = Shift(lum, sc.Mirror, SkyOf(g));
        double cx = (sc.Mirror ? -lum.Cx : lum.Cx) + shx;
        return (g.Cx + g.U * cx, g.Cy + g.U * (lum.Cy + shy), g.U * lum.Reach, g.U * lum.Body);
    }
}
