/*
 * Builds, times and outlines animated ink strokes that trace a fixed heart shape, and turns them
 * into layered drawing primitives. BuildRoute chains cubic segments of the heart outline,
 * optionally adds a quadratic flick, and resamples the result evenly by arc length. It then adds
 * wobble and drift and derives a time table and a width profile from local curvature. RouteIdx,
 * RouteAt, RibbonPath and RouteLinePath turn a normalized time into a fractional sample index and
 * emit outlines into a PathRec through a HeartAt mapping. MkStroke applies similar timing to
 * arbitrary point lists, which IdxAt, UAtTime, SampleAt and Ribbon query, while InkPrims stacks
 * several Ribbon widths using paths taken from a PathPool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro;

public static class FxInk
{
    public const double InkHotLen = 0.13;

    /// <summary>
    /// Moves heart-space coordinates to a unit space centred on (32, 50) and divided by HeartW; for
    /// example the tip (32, 56.4) becomes (0, 6.4 / HeartW).
    /// </summary>
    public static double[] Hu(double x, double y) => [(x - 32) / FxConst.HeartW, (y - 50) / FxConst.HeartW];

    /// <summary>
    /// Six cubic segments, each holding a start point, two control points and an end point, that
    /// join end to start around the outline. Segments 0–2 run from the tip (32, 56.4) up the left
    /// lobe down to the dip (32, 46.7), and 3–5 mirror them on the right back to the tip.
    /// </summary>
    private static readonly double[][][] Hseg =
    {
        new[] { new double[]{32, 56.4},  new double[]{26.2, 52.6}, new double[]{24.6, 49.6}, new double[]{24.6, 47.6} },
        new[] { new double[]{24.6, 47.6}, new double[]{24.6, 45.5}, new double[]{26.2, 44.1}, new double[]{28, 44.1} },
        new[] { new double[]{28, 44.1},  new double[]{29.7, 44.1}, new double[]{31, 45.1},   new double[]{32, 46.7} },
        new[] { new double[]{32, 46.7},  new double[]{33, 45.1},   new double[]{34.3, 44.1}, new double[]{36, 44.1} },
        new[] { new double[]{36, 44.1},  new double[]{37.8, 44.1}, new double[]{39.4, 45.5}, new double[]{39.4, 47.6} },
        new[] { new double[]{39.4, 47.6},new double[]{39.4, 49.6}, new double[]{37.8, 52.6}, new double[]{32, 56.4} },
    };

    /// <summary>
    /// Unit-space dip and tip points; CuspTime uses the dip's y as the target height.
    /// </summary>
    public static readonly double[] Dip = Hu(32, 46.7), Tip = Hu(32, 56.4);

    /// <summary>
    /// Evaluates the Bernstein cubic at n+1 evenly spaced t values, both ends included; reversing
    /// lets a segment be walked from its end point back to its start.
    /// </summary>
    private static List<double[]> CubicPts(double[][] c, int n, bool rev)
    {
        var a = new List<double[]>(n + 1);
        for (int i = 0; i <= n; i++)
        {
            double t = (double)i / n, u = 1 - t;
            var v = new double[2];
            for (int k = 0; k < 2; k++)
                v[k] = u * u * u * c[0][k] + 3 * u * u * t * c[1][k] + 3 * u * t * t * c[2][k] + t * t * t * c[3][k];
            a.Add(v);
        }
        if (rev) a.Reverse();
        return a;
    }

    /// <summary>
    /// segs lists (segment index, reversed) pairs that must meet end to start for a continuous
    /// path, and n must be at least 2 because positions divide by n - 1. The result holds wobbled
    /// positions, widths, a time table T rising from 0 to 1, the sample count, the unwobbled
    /// unit-space length and f1.
    /// </summary>
    public static Route BuildRoute((int, bool)[] segs, (double[] C1, double[] C2)? flick = null,
        int n = 150, double wob = 0.007, double seed = 0, double[]? drift = null)
    {
        drift ??= new[] { 0.0, 0.0 };
        var raw = new List<double[]>();
        foreach (var (s, r) in segs)
        {
            var pts = CubicPts(Hseg[s], 48, r);
            // Every later segment drops its first point because it duplicates the previous
            // segment's last point; six segments at 48 steps give 49 + 5 × 48 = 289 raw points.
            if (raw.Count > 0) pts.RemoveAt(0);
            raw.AddRange(pts);
        }
        int heartN = raw.Count;
        // The flick is a quadratic from the last heart point through C1 to C2, added in 16 steps
        // starting at i = 1 so the shared end point is not repeated; heartN is taken before this
        // so f1 can separate the heart from the flick.
        if (flick is { } fl)
        {
            var end = raw[^1];
            for (int i = 1; i <= 16; i++)
            {
                double t = i / 16.0, u = 1 - t;
                raw.Add(new[] { u * u * end[0] + 2 * u * t * fl.C1[0] + t * t * fl.C2[0],
                                u * u * end[1] + 2 * u * t * fl.C1[1] + t * t * fl.C2[1] });
            }
        }
        var unitPts = raw.Select(p => Hu(p[0], p[1])).ToList();
        // cum[i] is the running chord length up to raw point i in unit space, with cum[0] = 0.
        var cum = new double[unitPts.Count];
        for (int i = 1; i < unitPts.Count; i++)
            cum[i] = cum[i - 1] + CyviroGeom.Hypot(unitPts[i][0] - unitPts[i - 1][0], unitPts[i][1] - unitPts[i - 1][1]);
        double total = cum[^1];
        // f1 is the share of total length that belongs to the heart; it stays 1.0 without a flick,
        // so the later t > f1 speed-up cannot fire.
        double f1 = flick is null ? 1.0 : cum[heartN - 1] / total;
        var sx = new double[n];
        var sy = new double[n];
        // Targets rise with i, so the cursor p only moves forward and the resampling makes one
        // pass over cum; the first sample lands on length 0 and the last on total.
        int p = 1;
        for (int i = 0; i < n; i++)
        {
            double target = (double)i / (n - 1) * total;
            while (p < cum.Length - 1 && cum[p] < target) p++;
            // The 1e-9 floor keeps a zero-length step between repeated points from dividing by
            // zero.
            double f = (target - cum[p - 1]) / Math.Max(1e-9, cum[p] - cum[p - 1]);
            sx[i] = FxConst.LerpD(unitPts[p - 1][0], unitPts[p][0], f);
            sy[i] = FxConst.LerpD(unitPts[p - 1][1], unitPts[p][1], f);
        }
        var nx = new double[n];
        var ny = new double[n];
        // Each sample is pushed along the normal (-dy, dx)/len of its central difference by two
        // mixed sines phased by seed. The drift term grows with t², so it is zero at the start and
        // reaches the full drift vector at the end.
        for (int i = 0; i < n; i++)
        {
            int i0 = Math.Max(0, i - 1), i1 = Math.Min(n - 1, i + 1);
            double dx = sx[i1] - sx[i0], dy = sy[i1] - sy[i0];
            double len = CyviroGeom.Hypot(dx, dy);
            // A zero tangent would give NaN; with len set to 1 the normal offset simply becomes
            // zero.
            if (len == 0) len = 1;
            double t = (double)i / (n - 1);
            double delta = wob * (Math.Sin(2.6 * Math.PI * t + seed) + 0.5 * Math.Sin(6.2 * Math.PI * t + 2 * seed));
            nx[i] = sx[i] - (dy / len) * delta + drift[0] * t * t;
            ny[i] = sy[i] + (dx / len) * delta + drift[1] * t * t;
        }
        // dtau is the arc length between neighbouring samples, which is the same everywhere
        // because resampling was uniform before the wobble.
        double dtau = total / (n - 1);
        var radius = new double[n];
        // Curvature is 2|cross| / (l1·l2·l3) for the triangle formed by samples three back, here
        // and three ahead, which is one over its circumradius. The radius is clamped to [0.012,
        // 1.2]; straight runs and end samples, where the cross product is zero, take 1.2.
        for (int i = 0; i < n; i++)
        {
            int i0 = Math.Max(0, i - 3), i1 = Math.Min(n - 1, i + 3);
            double cr = (nx[i] - nx[i0]) * (ny[i1] - ny[i0]) - (ny[i] - ny[i0]) * (nx[i1] - nx[i0]);
            double l1 = CyviroGeom.Hypot(nx[i] - nx[i0], ny[i] - ny[i0]);
            double l2 = CyviroGeom.Hypot(nx[i1] - nx[i], ny[i1] - ny[i]);
            double l3 = CyviroGeom.Hypot(nx[i1] - nx[i0], ny[i1] - ny[i0]);
            double kv = Math.Abs(2 * cr) / Math.Max(1e-9, l1 * l2 * l3);
            radius[i] = Math.Max(0.012, Math.Min(1.2, 1 / Math.Max(1e-6, kv)));
        }
        // A 9-sample box average with clamped indices, so samples near either end count the end
        // sample several times.
        const int R = 4;
        var radiusAvg = new double[n];
        for (int i = 0; i < n; i++)
        {
            double s = 0;
            int c = 0;
            for (int k = -R; k <= R; k++)
            {
                s += radius[Math.Min(n - 1, Math.Max(0, i + k))];
                c++;
            }
            radiusAvg[i] = s / c;
        }
        var speed = new double[n];
        const double w = 0.08;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / (n - 1);
            // The cube root makes tight bends slow the pen, and the factor starts at 0.35 and
            // rises with Ss(t / 0.08) to ease the start; after f1, on the flick, the pen runs 1.6
            // times faster.
            double v = Math.Cbrt(radiusAvg[i]) * (0.35 + 0.65 * FxConst.Ss(t / w));
            if (t > f1) v *= 1.6;
            speed[i] = v;
        }
        var arc = new double[n];
        // Time per step is distance over the mean speed of its two ends, so the sum gives elapsed
        // time; dividing by the last value normalizes T to run from 0 to 1.
        for (int i = 1; i < n; i++) arc[i] = arc[i - 1] + dtau / ((speed[i] + speed[i - 1]) / 2);
        var tArr = new double[n];
        for (int i = 0; i < n; i++) tArr[i] = arc[i] / arc[n - 1];
        double meanV = speed.Sum() / n;
        var wTarget = new double[n];
        // Slower samples get thicker ink: width scales as (meanV / speed)^0.75 clamped to [0.45,
        // 1.9], so a sample at half the mean speed gets about 1.68.
        for (int i = 0; i < n; i++) wTarget[i] = Math.Max(0.45, Math.Min(1.9, Math.Pow(meanV / speed[i], 0.75)));
        var wTarget2 = new double[n];
        // Seven-sample moving average of the width target, with clamped indices at the ends.
        for (int i = 0; i < n; i++)
        {
            double s = 0;
            for (int k = -3; k <= 3; k++) s += wTarget[Math.Min(n - 1, Math.Max(0, i + k))];
            wTarget2[i] = s / 7;
        }
        var wArr = new double[n];
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / (n - 1);
            // ss swells the first few percent of the stroke from 0.38 plus a small bump. sw tapers
            // the end: without a flick it shrinks by up to 55% over the last 6%, and with a flick
            // by up to 92% across the flick part from f1 onward.
            double ss = 0.38 + 0.62 * FxConst.Ss(t / 0.04) + 0.12 * FxConst.BumpD(t / 0.06);
            double sw = flick is null ? 1 - 0.55 * FxConst.Ss((t - 0.94) / 0.06) : 1 - 0.92 * FxConst.Ss((t - f1) / (1 - f1));
            wArr[i] = wTarget2[i] * ss * sw;
        }
        return new Route(nx, ny, wArr, tArr, n, total, f1);
    }

    /// <summary>
    /// Preset routes are built lazily on first access and then shared. K1 starts at the dip, runs
    /// the whole outline through the left lobe, the tip and the right lobe back to the dip, then
    /// flicks. K2R goes from the tip up the right side to the dip, K2L from the tip up the left
    /// side to the dip, and K3 from the dip over the right lobe, through the tip and over the left
    /// lobe back to the dip.
    /// </summary>
    public static class CamRoutes
    {
        public static Route K1 => K1L.Value;
        public static Route K2R => K2RL.Value;
        public static Route K2L => K2LL.Value;
        public static Route K3 => K3L.Value;

        private static readonly Lazy<Route> K1L = new(() => BuildRoute(
            new[] { (2, true), (1, true), (0, true), (5, true), (4, true), (3, true) },
            (new[] { 31.1, 48.2 }, new[] { 29.9, 48.9 }), 150, 0.008, 0.7, new[] { 0.012, -0.006 }));
        private static readonly Lazy<Route> K2RL = new(() => BuildRoute(
            new[] { (5, true), (4, true), (3, true) }, null, 90, 0.006, 1.9));
        private static readonly Lazy<Route> K2LL = new(() => BuildRoute(
            new[] { (0, false), (1, false), (2, false) }, null, 90, 0.006, 4.2));
        private static readonly Lazy<Route> K3L = new(() => BuildRoute(
            new[] { (3, false), (4, false), (5, false), (0, false), (1, false), (2, false) },
            null, 150, 0.004, 2.6));
    }

    /// <summary>
    /// Converts normalized time to a fractional sample index by binary search over T, where lo
    /// keeps T[lo] &lt; tau. For example, with T[lo] = 0.4, T[hi] = 0.5 and tau = 0.45 the result
    /// is lo + 0.5.
    /// </summary>
    public static double RouteIdx(Route r, double tau)
    {
        if (tau <= 0) return 0;
        if (tau >= 1) return r.N - 1;
        int lo = 0, hi = r.N - 1;
        while (hi - lo > 1)
        {
            int m = (lo + hi) >> 1;
            if (r.T[m] < tau) lo = m; else hi = m;
        }
        return lo + (tau - r.T[lo]) / Math.Max(1e-9, r.T[hi] - r.T[lo]);
    }

    /// <summary>
    /// The integer part is clamped to [0, N - 2] so i + 1 stays in range; returns interpolated x, y
    /// and width.
    /// </summary>
    public static double[] RouteAt(Route r, double f)
    {
        int i = Math.Max(0, Math.Min(r.N - 2, (int)Math.Floor(f)));
        double t = FxConst.C01(f - i);
        return [FxConst.LerpD(r.Xs[i], r.Xs[i + 1], t),
                FxConst.LerpD(r.Ys[i], r.Ys[i + 1], t),
                FxConst.LerpD(r.W[i], r.W[i + 1], t)];
    }

    public static bool RibbonPath(Route r, double f0a, double f1a, HeartAt map, double wmul, PathRec @out)
    {
        @out.Reset();
        double f1 = Math.Min(f1a, r.N - 1), f0 = Math.Max(0, f0a);
        if (f1 - f0 < 0.3) return false;
        var px = new List<double>();
        var py = new List<double>();
        var wd = new List<double>();
        void Push(double t)
        {
            double[] q = RouteAt(r, t);
            px.Add(map.MapX(q[0], q[1]));
            py.Add(map.MapY(q[0], q[1]));
            wd.Add(q[2] * wmul);
        }
        Push(f0);
        // The fractional ends are sampled exactly, and only whole sample indices strictly between
        // them are added.
        for (int i = (int)Math.Floor(f0) + 1; i < f1; i++) Push(i);
        Push(f1);
        int n = px.Count;
        var tanX = new double[n];
        var tanY = new double[n];
        for (int i = 0; i < n; i++)
        {
            int i0 = Math.Max(0, i - 1), i1 = Math.Min(n - 1, i + 1);
            double tx = px[i1] - px[i0], ty = py[i1] - py[i0];
            double len = CyviroGeom.Hypot(tx, ty);
            if (len == 0) len = 1;
            tx /= len; ty /= len;
            tanX[i] = tx; tanY[i] = ty;
        }
        var lx = new double[n];
        var ly = new double[n];
        var rx = new double[n];
        var ry = new double[n];
        // Left and right edges sit half the width away on either side along the normal (-ty, tx).
        for (int i = 0; i < n; i++)
        {
            double half = wd[i] / 2;
            lx[i] = px[i] - tanY[i] * half;
            ly[i] = py[i] + tanX[i] * half;
            rx[i] = px[i] + tanY[i] * half;
            ry[i] = py[i] - tanX[i] * half;
        }
        @out.MoveTo(lx[0], ly[0]);
        for (int i = 1; i < n; i++) @out.LineTo(lx[i], ly[i]);
        // Adds points at 45°, 90° and 135° between the two edges, bulging along the tangent, to
        // approximate a half-circle. With dir = -1 the arc starts on the right edge and bulges
        // backward for the start cap, because the outline returns along the right edge.
        void Cap(int v, double dir)
        {
            double txv = tanX[v], tyv = tanY[v], half = wd[v] / 2;
            foreach (double ang in new[] { 0.25, 0.5, 0.75 })
            {
                double th = Math.PI * ang, c = Math.Cos(th), s = Math.Sin(th) * dir;
                @out.LineTo(px[v] + half * (-tyv * c * dir + txv * s),
                            py[v] + half * (txv * c * dir + tyv * s));
            }
        }
        Cap(n - 1, 1);
        for (int i = n - 1; i >= 0; i--) @out.LineTo(rx[i], ry[i]);
        Cap(0, -1);
        @out.Close();
        return true;
    }

    public static bool RouteLinePath(Route r, double f0, double f1a, HeartAt map, PathRec @out, bool append = false)
    {
        if (!append) @out.Reset();
        double f1 = Math.Min(f1a, r.N - 1);
        int count = 0;
        bool first = true;
        void Put(double x, double y)
        {
            if (first) { @out.MoveTo(x, y); first = false; }
            else @out.LineTo(x, y);
            count++;
        }
        for (int i = Math.Max(0, (int)Math.Floor(f0)); i < f1; i++)
            Put(map.MapX(r.Xs[i], r.Ys[i]), map.MapY(r.Xs[i], r.Ys[i]));
        double[] q = RouteAt(r, f1);
        Put(map.MapX(q[0], q[1]), map.MapY(q[0], q[1]));
        return count >= 2;
    }

    /// <summary>
    /// With tip it picks the sample with the largest y, which is the tip; otherwise it picks the
    /// sample nearest (0, Dip y) by summed absolute offsets. The result is t0 + d × T rounded to
    /// two decimals; for example t0 = 1, d = 2 and T = 0.3456 give 1.69.
    /// </summary>
    public static double CuspTime(Route r, double t0, double d, bool tip)
    {
        int best = 0;
        double bestV = -1e9;
        for (int i = 0; i < r.N; i++)
        {
            double v = tip ? r.Ys[i] : -Math.Abs(r.Xs[i]) - Math.Abs(r.Ys[i] - Dip[1]);
            if (v > bestV) { bestV = v; best = i; }
        }
        return Math.Round((t0 + d * r.T[best]) * 100, MidpointRounding.AwayFromZero) / 100;
    }

    /// <summary>
    /// The parametric heart x = 16 sin³θ with the cosine series for y negated so the tip points to
    /// larger y, shifted by -2.5; dir mirrors x. At θ = 0, y = -(13 - 5 - 2 - 1) - 2.5 = -7.5.
    /// </summary>
    public static double[] HeartXY(double th, double dir)
    {
        double ss = Math.Sin(th), cs = Math.Cos(th);
        return [16 * dir * ss * ss * ss, -(13 * cs - 5 * Math.Cos(2 * th) - 2 * Math.Cos(3 * th) - Math.Cos(4 * th)) - 2.5];
    }

    /// <summary>
    /// Samples m + 1 angles from th0 to th1 and lets warp replace each raw point using its angle.
    /// Scaling by w / 32 maps the ±16 horizontal extent to width w around (cx, cy).
    /// </summary>
    public static List<double[]> HeartPts(double cx, double cy, double w, double th0, double th1, double dir,
        int m, Func<double, double, double, double[]>? warp = null)
    {
        double s = w / 32;
        var o = new List<double[]>(m + 1);
        for (int i = 0; i <= m; i++)
        {
            double th = th0 + (th1 - th0) * i / m;
            double[]? pt = HeartXY(th, dir);
            if (warp is not null) pt = warp(th, pt[0], pt[1]);
            o.Add([cx + pt![0] * s, cy + pt[1] * s]);
        }
        return o;
    }

    /// <summary>
    /// pts needs at least two points and a nonzero length, since u divides by it. Curvature over ±4
    /// samples is divided by its median and turned into a factor clamp((κ/median + 0.02)^(-1/3) /
    /// 1.5, 0.3, 1); κ equal to the median gives about 0.66. vf maps (u, factor) to speed, times
    /// are integrated and scaled to end at d, wf gives widths, and normals come from ±3-sample
    /// tangents.
    /// </summary>
    public static StrokeT MkStroke(List<double[]> pts, Func<double, double, double> vf, Func<double, double, double> wf, double d)
    {
        int n = pts.Count;
        var seg = new double[n];
        for (int i = 1; i < n; i++) seg[i] = seg[i - 1] + CyviroGeom.Hypot(pts[i][0] - pts[i - 1][0], pts[i][1] - pts[i - 1][1]);
        double l0 = seg[n - 1];
        var uU = new double[n];
        for (int i = 0; i < n; i++) uU[i] = seg[i] / l0;
        var th = new double[n];
        for (int i = 0; i < n; i++)
        {
            var a = pts[Math.Max(0, i - 1)];
            var b = pts[Math.Min(n - 1, i + 1)];
            th[i] = Math.Atan2(b[1] - a[1], b[0] - a[0]);
        }
        var kap = new double[n];
        for (int i = 0; i < n; i++)
        {
            int i0 = Math.Max(0, i - 4), i1 = Math.Min(n - 1, i + 4);
            double dth = th[i1] - th[i0];
            // Wraps the angle change into [-π, π] so a tangent crossing ±π does not read as a turn
            // of nearly 2π.
            dth = Math.Atan2(Math.Sin(dth), Math.Cos(dth));
            kap[i] = Math.Abs(dth) / Math.Max(0.001, seg[i1] - seg[i0]);
        }
        double med = kap.OrderBy(x => x).ToArray()[n >> 1];
        // A zero median, as on a straight line where every curvature is zero, would divide by
        // zero.
        if (med == 0) med = 0.001;
        var spd = new double[n];
        for (int i = 0; i < n; i++)
            spd[i] = vf(uU[i], Math.Max(0.3, Math.Min(1, Math.Pow(kap[i] / med + 0.02, -1.0 / 3) / 1.5)));
        var tt = new double[n];
        for (int i = 1; i < n; i++) tt[i] = tt[i - 1] + (uU[i] - uU[i - 1]) / ((spd[i] + spd[i - 1]) / 2);
        double tot = tt[n - 1];
        for (int i = 0; i < n; i++) tt[i] = tt[i] / tot * d;
        var wArr = new double[n];
        for (int i = 0; i < n; i++) wArr[i] = wf(uU[i], spd[i]);
        var nx = new double[n];
        var ny = new double[n];
        for (int i = 0; i < n; i++)
        {
            var a = pts[Math.Max(0, i - 3)];
            var b = pts[Math.Min(n - 1, i + 3)];
            double tx = b[0] - a[0], ty = b[1] - a[1];
            double len = CyviroGeom.Hypot(tx, ty);
            if (len == 0) len = 1;
            nx[i] = -ty / len;
            ny[i] = tx / len;
        }
        return new StrokeT(pts, uU, tt, wArr, spd, nx, ny, l0, n, d);
    }

    /// <summary>
    /// Returns the largest lo with arr[lo] &lt;= x for ascending arr; lo stays below hi, so callers
    /// may read index lo + 1.
    /// </summary>
    private static int Bsearch(double[] arr, double x)
    {
        int lo = 0, hi = arr.Length - 1;
        while (hi - lo > 1)
        {
            int m = (lo + hi) >> 1;
            if (arr[m] <= x) lo = m; else hi = m;
        }
        return lo;
    }

    /// <summary>
    /// Replaces a zero step with 1 so that repeated values give a finite interpolation fraction.
    /// </summary>
    private static double NonZero(double x) => x == 0 ? 1 : x;

    /// <summary>
    /// Maps an arc fraction in [0, 1] to a fractional point index by interpolating between
    /// neighbouring U values.
    /// </summary>
    public static double IdxAt(StrokeT st, double uu)
    {
        if (uu <= 0) return 0;
        if (uu >= 1) return st.N - 1;
        int i = Bsearch(st.U, uu);
        return i + (uu - st.U[i]) / NonZero(st.U[i + 1] - st.U[i]);
    }

    /// <summary>
    /// Inverts the time table: finds the step holding tau and interpolates U across it; tau outside
    /// [0, D] clamps to 0 or 1.
    /// </summary>
    public static double UAtTime(StrokeT st, double tau)
    {
        if (tau <= 0) return 0;
        if (tau >= st.D) return 1;
        int i = Bsearch(st.Tt, tau);
        return st.U[i] + (tau - st.Tt[i]) / NonZero(st.Tt[i + 1] - st.Tt[i]) * (st.U[i + 1] - st.U[i]);
    }

    public static double TimeAtU(StrokeT st, double uu)
    {
        double f = IdxAt(st, uu);
        int i = (int)Math.Floor(f);
        // i1 is clamped because IdxAt returns N - 1 at u = 1, where no later sample exists.
        int i1 = Math.Min(i + 1, st.N - 1);
        return FxConst.LerpD(st.Tt[i], st.Tt[i1], f - i);
    }

    /// <summary>
    /// Interpolates position, normal, width and U between the two samples around a fractional
    /// index, with the lower index clamped into range.
    /// </summary>
    public static Sample SampleAt(StrokeT st, double fi)
    {
        int i = Math.Max(0, Math.Min(st.N - 1, (int)Math.Floor(fi)));
        int i1 = Math.Min(i + 1, st.N - 1);
        double f = fi - i;
        return new Sample(
            FxConst.LerpD(st.Pts[i][0], st.Pts[i1][0], f),
            FxConst.LerpD(st.Pts[i][1], st.Pts[i1][1], f),
            FxConst.LerpD(st.Nx[i], st.Nx[i1], f),
            FxConst.LerpD(st.Ny[i], st.Ny[i1], f),
            FxConst.LerpD(st.W[i], st.W[i1], f),
            FxConst.LerpD(st.U[i], st.U[i1], f));
    }

    public static Sample PtAt(StrokeT st, double uu) => SampleAt(st, IdxAt(st, uu));

    /// <summary>
    /// Half-width is (W·kw + aw)·mul(u) with a 0.05 floor on the full width. Each end gets a
    /// half-disc cap from five points at 30° steps; it returns false when the u span is under 1e-4.
    /// </summary>
    public static bool Ribbon(StrokeT st, double u0, double u1, double kw, double aw, Func<double, double>? mul, PathRec @out)
    {
        @out.Reset();
        if (u1 - u0 < 1e-4) return false;
        double fi = IdxAt(st, u0), fj = IdxAt(st, u1);
        var lx = new List<double>();
        var ly = new List<double>();
        var rx = new List<double>();
        var ry = new List<double>();
        (Sample, double) Push(double f)
        {
            Sample s = SampleAt(st, f);
            double wm = mul?.Invoke(s.U) ?? 1;
            double half = Math.Max(0.05, (s.W * kw + aw) * wm) / 2;
            lx.Add(s.X + s.Nx * half);
            ly.Add(s.Y + s.Ny * half);
            rx.Add(s.X - s.Nx * half);
            ry.Add(s.Y - s.Ny * half);
            return (s, half);
        }
        void Disc((Sample s, double half) rec, double sg)
        {
            double nxv = rec.s.Nx * sg, nyv = rec.s.Ny * sg;
            for (int k = 1; k < 6; k++)
            {
                double th = k / 6.0 * Math.PI;
                double c = Math.Cos(th) * sg, s = Math.Sin(th);
                @out.LineTo(rec.s.X + rec.s.Nx * rec.half * c + nyv * rec.half * s,
                            rec.s.Y + rec.s.Ny * rec.half * c + (-nxv) * rec.half * s);
            }
        }
        var s0 = Push(fi);
        for (int i = (int)Math.Floor(fi) + 1; i < fj; i++) Push(i);
        var s1 = Push(fj);
        @out.MoveTo(lx[0], ly[0]);
        for (int i = 1; i < lx.Count; i++) @out.LineTo(lx[i], ly[i]);
        Disc(s1, 1);
        for (int i = rx.Count - 1; i >= 0; i--) @out.LineTo(rx[i], ry[i]);
        Disc(s0, -1);
        @out.Close();
        return true;
    }

    public static Tf TfAbout(double cx, double cy, double s, double dx = 0, double dy = 0) => new(dx, dy, 0, s, cx, cy);

    /// <summary>
    /// Layers four ribbons from widest and faintest to narrowest and brightest, then adds an
    /// optional white hot tip over the last hotLen of the span. Its width ramps from 0.25 to full
    /// toward u1. It returns an empty list before taking any path when the span is tiny or op is at
    /// most 0.003; a path is still taken from the pool even if its Ribbon call fails.
    /// </summary>
    public static List<Prim> InkPrims(StrokeT st, double u0, double u1, PathPool pool,
        double op = 1, Tf? tf = null, double hot = 0, double hotLen = 0.12, double? cool = null)
    {
        var prims = new List<Prim>(5);
        if (u1 - u0 < 1e-4 || op <= 0.003) return prims;
        double wid = st.W0;
        var p = pool.Take();
        if (Ribbon(st, u0, u1, 2.1, 0.9 * wid, null, p))
            prims.Add(new Prim(p, Haze, Op: 0.035 * op, Tf: tf));
        var p2 = pool.Take();
        if (Ribbon(st, u0, u1, 1.5, 0.3 * wid, null, p2))
            prims.Add(new Prim(p2, Halo, Op: 0.13 * op, Tf: tf));
        var p3 = pool.Take();
        if (Ribbon(st, u0, u1, 1, 0, null, p3))
            prims.Add(new Prim(p3, BodyC, Op: (cool ?? 0.97) * op, Tf: tf));
        var p4 = pool.Take();
        if (Ribbon(st, u0, u1, 0.36, 0, null, p4))
            prims.Add(new Prim(p4, Core, Op: 0.9 * op, Tf: tf));
        if (hot > 0.01)
        {
            double ua = Math.Max(u0, u1 - hotLen);
            var tip = pool.Take();
            if (Ribbon(st, ua, u1, 0.62, 0.12 * wid,
                uu => 0.25 + 0.75 * FxConst.Ss((uu - ua) / hotLen), tip))
                prims.Add(new Prim(tip, Colors.White, Op: hot * op, Tf: tf));
        }
        return prims;
    }

    public static readonly Color Haze = Svg.Rgb("#FFC27A");
    public static readonly Color Halo = Svg.Rgb("#FFD9A6");
    public static readonly Color BodyC = Svg.Rgb("#FFE3BC");
    public static readonly Color Core = Svg.Rgb("#FFFBF2");

    public static readonly InkLayer[] InkCam =
    {
        new(3.1, 0.07, Svg.Rgb("#FFE3A8", 1)),
        new(1.85, 0.17, Svg.Rgb("#FFE3A8", 1)),
        new(1, 0.95, Svg.Rgb("#FFE3A8", 1)),
    };
    public static readonly InkLayer InkHot = new(0.42, 0.92, Colors.White);

    /// <summary>
    /// Returns n + 1 points of the quadratic Bézier from a through control c to b.
    /// </summary>
    public static List<double[]> QuadPts(double[] a, double[] c, double[] b, int n)
    {
        var o = new List<double[]>(n + 1);
        for (int i = 0; i <= n; i++)
        {
            double t = (double)i / n, u = 1 - t;
            o.Add([u * u * a[0] + 2 * u * t * c[0] + t * t * b[0],
                   u * u * a[1] + 2 * u * t * c[1] + t * t * b[1]]);
        }
        return o;
    }

    /// <summary>
    /// Places the control point at the chord midpoint in x and below the lower endpoint by kk times
    /// the chord length; for a = (0, 0) and b = (10, 0) it is (5, 2), so the curve sags toward
    /// larger y.
    /// </summary>
    public static double[] SagCtrl(double[] a, double[] b, double kk = 0.2) =>
        [(a[0] + b[0]) / 2, Math.Max(a[1], b[1]) + kk * CyviroGeom.Hypot(b[0] - a[0], b[1] - a[1])];

    /// <summary>
    /// Cuts a polyline between two arc lengths, clamped to [0, Len], using the cumulative lengths
    /// in Cum. It returns interpolated end points plus the original vertices strictly between them,
    /// or an empty list when the clamped span is under 0.5.
    /// </summary>
    public static List<double[]> PolySub(Poly p, double l0a, double l1a)
    {
        double[] at(double l)
        {
            // The Min keeps i + 1 valid when l equals the full length.
            int i = Math.Min(p.Pts.Count - 2, Bsearch(p.Cum, l));
            double f = (l - p.Cum[i]) / NonZero(p.Cum[i + 1] - p.Cum[i]);
            return [FxConst.LerpD(p.Pts[i][0], p.Pts[i + 1][0], f),
                    FxConst.LerpD(p.Pts[i][1], p.Pts[i + 1][1], f)];
        }
        double l0 = Math.Max(0, l0a), l1 = Math.Min(p.Len, l1a);
        if (l1 - l0 < 0.5) return new List<double[]>();
        var o = new List<double[]> { at(l0) };
        for (int i = 0; i < p.Pts.Count; i++)
            if (p.Cum[i] > l0 && p.Cum[i] < l1) o.Add(p.Pts[i]);
        o.Add(at(l1));
        return o;
    }

    public static bool Polyline(List<double[]> pts, PathRec @out, bool close = false)
    {
        @out.Reset();
        if (pts.Count < 2) return false;
        @out.MoveTo(pts[0][0], pts[0][1]);
        for (int i = 1; i < pts.Count; i++) @out.LineTo(pts[i][0], pts[i][1]);
        if (close) @out.Close();
        return true;
    }

    /// <summary>
    /// Draws the same path three times, each stroke narrower and lighter than the last, with the
    /// narrowest at reduced opacity.
    /// </summary>
    public static List<Prim> CordPrims(PathRec path, double cw, double op = 1) => new()
    {
        new Prim(path, Stroke: Svg.Rgb("#06100b"), Sw: cw, Op: op, Cap: true),
        new Prim(path, Stroke: Svg.Rgb("#5f7d70"), Sw: cw * 0.6, Op: op, Cap: true),
        new Prim(path, Stroke: Svg.Rgb("#b9d0c4"), Sw: cw * 0.16, Op: 0.55 * op,
            Tf: new Tf(0, -cw * 0.14, 0, 1, 0, 0), Cap: true),
    };

    /// <summary>
    /// Four droplets, each given as an angle offset, launch speed and size, fly from p0 while 0 ≤
    /// tau ≤ 0.6. drag = (1 - e^(-5τ))/5 is the travel under exponentially decaying speed, and the
    /// y term adds constant downward acceleration under the same drag. At tau = 0 every droplet
    /// sits at p0; the radius shrinks by up to 40% and the opacity fades after 0.12.
    /// </summary>
    public static List<Prim> DropletPrims(double p0x, double p0y, double ang, double tau, double w, double w0, PathPool pool)
    {
        var prims = new List<Prim>(4);
        if (tau < 0 || tau > 0.6) return prims;
        double ww = w / 393;
        foreach (var q in new[]
        {
            new[] { -0.35, 430, 0.55 }, new[] { -0.08, 540, 0.42 },
            new[] { 0.18, 380, 0.5 }, new[] { 0.42, 300, 0.34 }
        })
        {
            double th = ang + q[0];
            double drag = (1 - Math.Exp(-5 * tau)) / 5;
            double x = p0x + Math.Cos(th) * q[1] * ww * drag;
            double y = p0y + Math.Sin(th) * q[1] * ww * drag + 900 * ww / 5 * (tau - drag);
            double r = q[2] * w0 * (1 - 0.4 * FxConst.Ss(tau / 0.5));
            var el = pool.Take();
            el.AddOval(x - r, y - r, x + r, y + r);
            prims.Add(new Prim(el, BodyC, Op: 0.9 * (1 - FxConst.Ss((tau - 0.12) / 0.4))));
        }
        return prims;
    }
}
