/*
 * Builds three cached heart-shaped ink geometries sized from one layout. Lay3 derives a base scale
 * S0 from width and height and builds GeoKA, GeoKB and GeoKC lazily, passing itself in. Each
 * geometry samples heart points with FxInk.HeartPts and turns them into a StrokeT whose opacity
 * and width vary with the arc fraction u. Each also records a closed fill path. GeoKB and GeoKC
 * place their hearts through an EdgeT grid transform scaled by S0, while GeoKA works directly in
 * fractions of W and H.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro
{
    /// <summary>
    /// Layout context (W/H/S0) that lazily builds the geo.ka, geo.kb and geo.kc
    /// geometries: cached poly points, strokes and time anchors.
    /// </summary>
    public sealed class Lay3
    {
        public readonly double W, H, S0;
        private readonly Lazy<GeoKA> _kA;
        private readonly Lazy<GeoKB> _kB;
        private readonly Lazy<GeoKC> _kC;

        public Lay3(double w, double h)
        {
            W = w; H = h;
            // S0 is the smaller of 0.56·W and 0.27·H, divided by 52. For 1000×800 that is min(560,
            // 216)/52 ≈ 4.15.
            S0 = Math.Min(0.56 * w, 0.27 * h) / 52.0;
            // Each geometry is built on the first read of its property. The lambdas hand over
            // this, so W, H and S0 must already be set.
            _kA = new(() => new GeoKA(this));
            _kB = new(() => new GeoKB(this));
            _kC = new(() => new GeoKC(this));
        }

        public GeoKA KA => _kA.Value;
        public GeoKB KB => _kB.Value;
        public GeoKC KC => _kC.Value;
    }

    /// <summary>
    /// geo.ka — a heart outline with a short tail: stroke, fill path,
    /// plus the Un / Ub / TB / TN anchors.
    /// </summary>
    public sealed class GeoKA
    {
        public readonly double Hw;
        public readonly double Cx;
        public readonly double Cy;
        public readonly StrokeT St;
        public readonly double Ub;     // u at curve midness (2*PI*5/10)
        public readonly double Un;     // u at node
        public readonly double TB;     // time of the midness crossing
        public readonly double TN;     // time of the node crossing
        public readonly PathRec FillP;

        public GeoKA(Lay3 l)
        {
            Hw = Math.Min(0.74 * l.W, 0.4 * l.H);
            Cx = 0.54 * l.W;
            Cy = 0.33 * l.H;
            var baseLoop = FxInk.HeartPts(Cx, Cy, Hw, 0, 2 * Math.PI, -1, 300, (th, x, y) =>
            {
                // Each sample's coordinates are multiplied by 1 + 0.03·Ss((th − PI)/PI), tying a
                // slight size change to the angle.
                double a = 1 + 0.03 * FxConst.Ss((th - Math.PI) / Math.PI);
                return new[] { x * a, y * a };
            });
            var pts = new List<double[]>(baseLoop);
            // The tail starts at sample 300 and continues the direction from sample 297 to it.
            var l0 = baseLoop[300];
            var l1 = baseLoop[297];
            var dx = l0[0] - l1[0];
            var dy = l0[1] - l1[1];
            var len = CyviroGeom.Hypot(dx, dy);
            // Coincident samples would give a zero length, so it is replaced by 1 to avoid
            // dividing by zero.
            if (len == 0) len = 1;
            double fx = dx / len, fy = dy / len;
            const int TAIL = 18;
            for (int k = 1; k <= TAIL; k++)
            {
                // aa grows in 18 steps up to 0.13·Hw. Each point goes aa along (fx, fy) plus
                // 0.0016·aa² along the perpendicular (−fy, fx), so the tail curls more the further
                // it reaches.
                double aa = ((double)k / TAIL) * 0.13 * Hw;
                pts.Add(new[] { l0[0] + fx * aa - fy * 0.0016 * aa * aa, l0[1] + fy * aa + fx * 0.0016 * aa * aa });
            }
            var tw = new Poly(pts);
            // Un is the length fraction where the loop hands over to the tail. Past it, wf thins
            // the stroke by the factor 1 − 0.96·Ss(...).
            var un = tw.Cum[300] / tw.Len;
            Un = un;
            var w0 = 0.0145 * l.W;
            St = FxInk.MkStroke(pts,
                vf: (u, v) => Math.Max(0.12, Math.Min(1, v * (1 - 0.75 * Gss(u, 0, 0.04)) + 0.7 * FxConst.Ss((u - un) / 0.030))),
                wf: (u, v) => w0 * (0.16 + 1.25 * Math.Pow(1 - Math.Min(1, v), 1.3)) * (0.35 + 0.65 * FxConst.Ss(u / 0.025)) * (1 - 0.96 * FxConst.Ss((u - un) / (1 - un))) * (1 + 0.08 * Math.Sin(u * 41 + 1.3)),
                d: 1.2);
            // W0 records the base width that the width lambda scales.
            St.W0 = w0;
            // Sample 150 sits midway through the loop. TB and TN turn these length fractions into
            // stroke times.
            Ub = tw.Cum[150] / tw.Len;
            TB = FxInk.TimeAtU(St, Ub);
            TN = FxInk.TimeAtU(St, Un);
            FillP = new PathRec();
            // The fill uses only the loop, without the tail.
            FxInk.Polyline(baseLoop, FillP, close: true);
        }

        /// <summary>
        /// Gaussian bump, 1 at u = c and about 0.37 at u = c ± w. The opacity functions subtract it
        /// to fade near a stroke end.
        /// </summary>
        internal static double Gss(double u, double c, double w)
        { double a = (u - c) / w; return Math.Exp(-a * a); }
    }

    /// <summary>
    /// geo.kb — two half-heart strokes (left and right) joined into one fill
    /// path, with top and bottom bounds.
    /// </summary>
    public sealed class GeoKB
    {
        public readonly EdgeT Tr;
        public readonly double Cx, Cy, Hw, K;
        public readonly StrokeT SL, SR;
        public readonly double Top, Bot;
        public readonly PathRec FillP;

        public GeoKB(Lay3 l)
        {
            Tr = new EdgeT(0.5 * l.W, 0.8 * l.H, 0, l.S0 * FxEdgeVariants.KbZ);
            Cx = Tr.G2sX(32, 52); Cy = Tr.G2sY(32, 52);
            // K converts grid units to screen units, so Top and Bot lie 14.5 grid units above and
            // below the centre.
            Hw = 42 * Tr.S; K = Hw / 32;

            double w0;
            // Mk builds one half-heart. dir picks the side, ph shifts the width ripple and sx
            // stretches x. The lambdas read w0, so it must be assigned before the first call.
            StrokeT Mk(double dir, double ph, double sx)
            {
                var pts = FxInk.HeartPts(Cx, Cy, Hw, 0, Math.PI, dir, 160, (th, x, y) => new[] { x * sx, y });
                var st = FxInk.MkStroke(pts,
                    vf: (u, v) => Math.Max(0.15, Math.Min(1, v * (1 - 0.6 * GeoKA.Gss(u, 0, 0.06)))),
                    wf: (u, v) => w0 * (0.18 + 1.2 * Math.Pow(1 - Math.Min(1, v), 1.3)) * (0.35 + 0.65 * FxConst.Ss(u / 0.04)) * (1 + 0.08 * Math.Sin(u * 29 + ph)), d: 0.85);
                st.W0 = w0;
                return st;
            }
            w0 = 0.016 * l.W;
            SL = Mk(-1, 2, 1);
            SR = Mk(1, 0.4, 1.025);

            var leftList = new List<double[]>(SL.Pts);
            var rightList = new List<double[]>(SR.Pts);
            // With the right half reversed, the joined list runs along the left half and back
            // along the right, forming one closed outline.
            rightList.Reverse();
            leftList.AddRange(rightList);
            FillP = new PathRec();
            FxInk.Polyline(leftList, FillP, close: true);

            Top = Cy - 14.5 * K;
            Bot = Cy + 14.5 * K;
        }
    }

    /// <summary>
    /// geo.kc — a closed heart stroke of constant width plus the lead-in
    /// path that runs from the left edge to the stroke's start.
    /// </summary>
    public sealed class GeoKC
    {
        public readonly EdgeT Tr;
        public readonly double Cx, Cy, Hw;
        public readonly double Cw;
        public readonly StrokeT St;
        public readonly double[] B;
        public readonly double[] E;
        public readonly List<double[]> Lead;
        public readonly PathRec FillP;

        public GeoKC(Lay3 l)
        {
            Tr = new EdgeT(0.3 * l.W, 0.8 * l.H, 0, l.S0 * FxEdgeVariants.KcZ);
            Cx = Tr.G2sX(57, 50); Cy = Tr.G2sY(57, 50);
            Hw = 32 * Tr.S;
            Cw = 1.5 * l.S0;
            // The local copy lets the constant-width lambda capture a plain value instead of the
            // object.
            double cw = Cw;
            var pts = FxInk.HeartPts(Cx, Cy, Hw, Math.PI, 3 * Math.PI, 1, 240, null);
            St = FxInk.MkStroke(pts,
                vf: (u, v) => Math.Max(0.2, Math.Min(1, v * (1 - 0.6 * GeoKA.Gss(u, 0, 0.05) - 0.6 * GeoKA.Gss(u, 1, 0.06)))),
                wf: (_, _) => cw, d: 1);
            St.W0 = cw;
            B = pts[0];
            // E starts at x = −8, slightly above Tr.Y, so the lead-in begins left of x = 0.
            E = new[] { -8.0, Tr.Y - 1.5 * l.S0 };
            var d = new[] { B[0] - 0.05 * l.W, Tr.Y + 0.6 * l.S0 };
            // The first quadratic sags to Tr.Y + 3·S0 halfway to d. The second curves from d to B
            // through a control point level with d.
            var lead = FxInk.QuadPts(E, new[] { FxConst.LerpD(E[0], d[0], 0.5), Tr.Y + 3 * l.S0 }, d, 16);
            var rest = FxInk.QuadPts(d, new[] { B[0], d[1] }, B, 10);
            // Starting at k = 1 skips rest[0], which is d, so d is not listed twice.
            for (int k = 1; k < rest.Count; k++) lead.Add(rest[k]);
            Lead = lead;
            FillP = new PathRec();
            // The fill is sampled with 140 points, separately from the 240-point stroke.
            FxInk.Polyline(FxInk.HeartPts(Cx, Cy, Hw, Math.PI, 3 * Math.PI, 1, 140, null), FillP, close: true);
        }
    }
}
