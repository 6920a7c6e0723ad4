using SkiaSharp;
namespace v2rayN.Desktop.Views.Cyviro;

using static FxConst;

/// <summary>Drop blob lifecycle and outline paths; <see cref="Blob"/> itself is declared elsewhere.</summary>
public static class FxBlob
{
    /// <summary>
    /// Blob outline is built around the blob's own centre and turned by Ang, so the shape terms (A,
    /// B, N, Wob, Tail) stay axis-aligned and only the final step rotates.
    /// </summary>
    public static PathRec BlobPath(Blob b, PathRec @out)
    {
        // superellipse + cos2θ wobble + bell tail: radius(θ) = (|cosθ/A|^n + |sinθ/B|^n)^(−1/n) × (1 + wob·cos2θ).
        // Catmull-Rom→cubic over N=40 points, closed.
        const int N = 40;
        var px = new double[N];
        var py = new double[N];
        var cos = Math.Cos(b.Ang);
        var sin = Math.Sin(b.Ang);
        for (var i = 0; i < N; i++)
        {
            var th = i / (double)N * (2 * Math.PI);
            var ct = Math.Cos(th);
            var st = Math.Sin(th);
            // With Wob = 0 and N = 2 this is the plain ellipse with half-axes A and B; a larger N
            // squares the shape off. The cos2θ factor widens it at θ = 0 and π and narrows it at
            // ±π/2.
            var r0 = Math.Pow(Math.Pow(Math.Abs(ct / b.A), b.N) + Math.Pow(Math.Abs(st / b.B), b.N), -1.0 / b.N)
                                        * (1 + (b.Wob * Math.Cos(2 * th)));
            var lx = r0 * ct;
            var ly = r0 * st;
            // bell tail: the lower half is pulled further out along −y and narrows
            if (st < 0 && b.Tail > 0)
            {
                // The sixth power keeps the tail pull near the bottom point: at st = −1 it is 1,
                // at st = −0.5 only about 0.016.
                var down = Math.Pow(-st, 6);
                ly -= b.Tail * b.B * down;
                lx *= 1 - (0.55 * b.Tail * down);
            }
            // Rotation by Ang happens after the tail is added, so the tail tilts along with the
            // body.
            px[i] = b.Cx + (lx * cos) - (ly * sin);
            py[i] = b.Cy + (lx * sin) + (ly * cos);
        }

        @out.Reset();
        @out.MoveTo(px[0], py[0]);
        for (var i = 0; i < N; i++)
        {
            // Neighbours wrap modulo N so the spline closes smoothly through point 0 with no
            // corner.
            var prev = ((i - 1 + N) % N);
            var next = ((i + 1) % N);
            var next2 = ((i + 2) % N);
            // Control points at ±(next − previous)/6 turn a uniform Catmull-Rom segment into an
            // exact cubic Bézier.
            @out.CubicTo(px[i] + ((px[next] - px[prev]) / 6), py[i] + ((py[next] - py[prev]) / 6), px[next] - ((px[next2] - px[i]) / 6), py[next] - ((py[next2] - py[i]) / 6), px[next], py[next]);
        }
        @out.Close();
        return @out;
    }

    /// <summary>
    /// Liquid neck: a quadratic-Bézier ribbon from the camera pupil to the blob's upper belly,
    /// tapering towards the blob and pinching mid-way while it fades.
    /// Returns false when there is nothing to draw.
    /// </summary>
    public static bool NeckPath(CamSrc src, Blob b, double k0, PathRec @out)
    {
        @out.Reset();
        if (k0 < 0.03)
        {
            return false;
        }

        var ex = b.Cx;
        // The neck ends just inside the top of the belly, which the tail lifts by up to
        // 0.9·Tail·B.
        var ey = (b.Cy - (b.B * (1 + (b.Tail * 0.9)))) + 1.5;
        // A belly above the pupil would reverse the ribbon, so nothing is drawn.
        if (ey < src.Y)
        {
            return false;
        }
        // the neck fades out as the belly's top moves from 46px to 86px below the pupil
        var d = k0 * C01(1 - (((ey - src.Y) - 46) / 40));
        if (d < 0.03)
        {
            return false;
        }

        var w0 = src.Hw * Math.Min(1, d * 1.6);
        var w1 = Math.Min(b.A * 0.62, 11) * Math.Min(1, d * 1.3);
        var hx = src.X;
        // The control point sits straight below the pupil at 70% of the depth, so the neck drops
        // vertically before curving toward the blob.
        var hy = LerpD(src.Y, ey, 0.7);

        const int M = 18;
        var l2x = new double[M + 1];
        var l2y = new double[M + 1];
        var r2x = new double[M + 1];
        var r2y = new double[M + 1];
        for (var i = 0; i <= M; i++)
        {
            var u = i / (double)M;
            var mt = 1 - u;
            // quadratic Bézier src → hand → blob, analytic tangent drives the offset normal
            var pxv = (mt * mt * src.X) + (2 * mt * u * hx) + (u * u * ex);
            var pyv = (mt * mt * src.Y) + (2 * mt * u * hy) + (u * u * ey);
            var dx = 2 * mt * (hx - src.X) + 2 * u * (ex - hx);
            var dy = 2 * mt * (hy - src.Y) + 2 * u * (ey - hy);
            var dm = CyviroGeom.Hypot(dx, dy);
            // Guards the division when both end points and the control point coincide.
            if (dm == 0)
            {
                dm = 1;
            }

            dx /= dm;
            dy /= dm;
            // squared taper holds the pupil-side width for the first half
            var wv = LerpD(w0, w1, u * u);
            // thinnest mid-route while the neck is fading; never below 0.2
            var wv2 = Math.Max(0.2, wv * (1 - ((1 - (d * d)) * Math.Sin(Math.PI * u) * 0.96)));
            // (−dy, dx) is the unit normal; the left and right edges are offset by ±wv2 along it.
            l2x[i] = pxv - (dy * wv2);
            l2y[i] = pyv + (dx * wv2);
            r2x[i] = pxv + (dy * wv2);
            r2y[i] = pyv - (dx * wv2);
        }

        @out.MoveTo(l2x[0], l2y[0]);
        for (var i = 1; i <= M; i++)
        {
            @out.LineTo(l2x[i], l2y[i]);
        }

        // The right edge is walked backwards so the outline forms one closed loop.
        for (var i = M; i >= 0; i--)
        {
            @out.LineTo(r2x[i], r2y[i]);
        }
        @out.Close();
        return true;
    }

    /// <summary>Per-frame blob state from scene-level times (scene-relative seconds).</summary>
    public static Blob BlobAt(double t, Lay2 l, DropP p)
    {
        var src = l.Src;
        var hang = l.Hang;
        var T = l.T;
        var A = l.A;
        var B = l.B;
        const double Wmin = 9.5; // smallest belly (upright width before tail/tilt)
        var TI = p.TI;
        var Te = p.Te;
        var wFall = 0.62 * A;
        // sqF·sqL = wFall², so the landing squash keeps the area of the fall shape.
        var sqF = wFall / Math.Sqrt(1 + p.Stretch);
        var sqL = wFall * Math.Sqrt(1 + p.Stretch);

        if (t < p.T0)
        {
            return Blob.None; // nothing until t0; may be negative
        }

        if (t < p.TF)
        { // —— 1 · LED (t0→tf): grows out of the source, wobbling at the end
            // StepResp appears to take the time since start, a duration and a stiffness; the shown
            // calls only bear out that use.
            var k = StepResp(t - p.T0, 0.62, 15);
            var wob = 3 * BumpD((t - (p.TF - 0.09)) / 0.11); // punchy wobble at the end
            var rad = Wmin * k;
            // Drawn only once the radius passes 0.4, which hides the first sub-pixel frames.
            return new Blob(rad > 0.4, "drop", hang.X, LerpD(src.Y, hang.Y, k) - wob, rad * (1 + (0.06 * wob / 3)), rad * (1 - (0.05 * wob / 3) + (0.08 * k)), 2, 0, 0, 0, 1, 1);
        }

        if (t < TI)
        { // —— 2 · FALL (tf→release): curved path, growing and stretching along it
            // Tf is the fall duration; it must be non-zero. u runs from 0 to 1 up to TI.
            var u = (t - p.TF) / p.Tf;
            var cx = LerpD(hang.X, T.X, Ss(u));
            // x is eased while y grows with u², giving a curved, accelerating path.
            var cy = LerpD(hang.Y, T.Y, u * u);
            var wv = LerpD(Wmin, wFall, Math.Pow(u, 0.85));
            var st = 1 + (p.Stretch * u);
            var sx = wv / Math.Sqrt(st);
            var sy = wv * Math.Sqrt(st); // stretch keeps sx·sy = wv²
            var vx = (T.X - hang.X) * 6 * u * (1 - u);
            var vy = (T.Y - hang.Y) * 2 * u; // path tangent
            var sideA = src.Cam ? 4.6 * (1 - Ss((u - 0.18) / 0.4)) : 0; // eases to 0 by u≈0.58
            return new Blob(true, "fall", cx, cy,
                sx,
                sy,
                2,
                0.85 * Ss(u / 0.10) * (1 - Ss((u - 0.15) / 0.5)) // tail blooms early, then fades
                , -Math.Atan2(vx, Math.Max(1, vy)),
                0,
                1 - Ss(u / 0.30),
                1,
                src.X,
                src.Y + (5 * (1 - Ss(u / 0.60))),
                sideA);
        }

        var TL = t - TI; // since release
        var Tg = t - Te; // since landing; negative before it
        // The landing branch runs until 0.15s after Te, so it also covers a short window after
        // touchdown.
        if (Tg < 0.15)
        {
            // —— 3 · LAND (arrive→still): stretch → squash → spring settle
            var kl = StepResp(TL, p.ZL, 13);
            var kl2 = StepResp(TL, Math.Min(1, p.ZL + 0.12), 12); // lateral (width) normalises a touch later
            var squash = p.Squash * Kick(TL, 16, 0.4);
            var wv = LerpD(sqF, A, kl) * (1 + squash);
            var hv = LerpD(sqL, B, kl2) * (1 - (1.1 * squash));
            // Before landing the blob fades out from TL = 0.1 to 0.3; after landing it fades back
            // in as the "cover" phase.
            var fade = Tg < 0 ? 1 - Ss((TL - 0.1) / 0.2) : Ss((Tg - 0.03) / 0.10);
            return new Blob(fade > 0.003, Tg < 0 ? "land" : "cover", T.X, T.Y + (0.5 * squash * B), wv, hv, 2 + (5.5 * Ss(TL / 0.22)), 0, 0, 0.05 * Kick(TL - 0.06, 22, 0.3), 0, fade);
        }

        // —— 4 · GATHER (until Te+0.30): settles round before rising
        var Ts = Te + 0.3;
        if (t < Ts)
        {
            // Starts at Tg = 0.15, where the landing branch ends, so the two meet with no jump.
            var kg = StepResp(Tg - 0.15, 0.80, 19); // lateral settle
            var wob = BumpD((t - (Ts - 0.12)) / 0.12);
            return new Blob(true, "gather", T.X, T.Y + (0.030 * l.H * wob),
                LerpD(A, 12, kg) * (1 + (0.22 * wob)),
                LerpD(B, 12, kg) * (1 - (0.20 * wob)),
                LerpD(7.5, 2, Ss((Tg - 0.15) / 0.10)), 0, 0,
                0.06 * Math.Sin(40 * Tg) * (1 - kg),
                0, 1);
        }

        // —— 5 · RISE: back up to the hanging point
        const double riseDur = 0.28;
        if (t < Ts + riseDur)
        {
            var u = (t - Ts) / riseDur;
            // The stretch grows toward 1.9 and then eases back to about 1.36 over the last quarter
            // of the rise.
            var s = 1 + (0.90 * u * (1 - (0.6 * Ss((u - 0.75) / 0.25))));
            return new Blob(true, "rise", LerpD(T.X, hang.X, Ss(u)), LerpD(T.Y, hang.Y, u * u),
                LerpD(12, Wmin * 0.9, u) / Math.Sqrt(s),
                LerpD(12, Wmin * 0.9, u) * Math.Sqrt(s),
                2, 0,
                -Math.Atan2(-((hang.X - T.X) * 6 * u * (1 - u)),
                    Math.Max(1, -((hang.Y - T.Y) * 2 * u)))
                            , 0, Ss((u - 0.62) / 0.30), 1);
        }
        // The gulp lasts 0.14s, after the 0.28s rise.
        const double tg = 0.14;
        var tauG = ((t - Ts) - riseDur) / tg;
        if (tauG >= 1)
        {
            return Blob.None; // back in the cup
        }

        {
            var r = Wmin * 0.9 * (1 - Ss(tauG));
            return new Blob(r > 0.3, "gulp", hang.X, LerpD(hang.Y, src.Y, Ss(tauG)), r, r * 1.05, 2, 0, 0, 0, 1, 1);
        }
    }

    /// <summary>
    /// Emergence crack lines: visible from release until 0.17s after landing; each branch grows in on
    /// its own clock after release and retracts again shortly after landing.
    /// </summary>
    public static Emerge EmergeAt(double t, DropP p)
    {
        var TL = t - p.TI;
        var tauE = t - p.Te;
        // Each branch retracts after landing plus its own delay d.
        Func<double, double> Ret = (d) => 1 - StepResp(tauE - d, 1, 22);
        // heavy drops grow their branches slower
        var HL = p.Heavy ? 0.18 : 0;
        // Branch visibility ends 0.17s after landing, even if retraction is not finished.
        return new Emerge(TL >= 0 && tauE < 0.17,
            StepResp(TL - 0.05, 0.48 + HL, 16) * Ret(0.07),
            StepResp(TL - 0.11, 0.6 + HL, 13) * Ret(0),
            StepResp(TL - 0.11, 0.4 + HL, 15) * Ret(0),
            StepResp(TL - 0.17, 0.52 + HL, 15) * Ret(0.03),
            StepResp(TL - 0.20, 0.52 + HL, 15) * Ret(0.04),
            Ss((TL - 0.03) / 0.30) * (1 - Ss((tauE - 0.02) / 0.14)), p.TI + p.Wake);
    }

    /// <summary>Eye openness: closes after time <paramref name="tw"/>.</summary>
    public static double EyesOpen(double t, double tw)
    {
        const double zEye = 0.45, wEye = 19;
        return 1 - StepResp(t - tw, zEye, wEye);
    }

    /// <summary>Exit scrim — the stage's, not the world's.</summary>
    public static double ExitScrim(double t, double te)
    {
        const double dSeg = 0.42, tIn = 0.02, wIn = 10, wOut = 8;
        var segX = te + dSeg;
        // The first key appears to sit at a time, not relative to te; the scrim stays up until the
        // second key at te + 0.42.
        return Ch(0, t, [K(tIn, 1, 1, wIn), K(segX, 0, 1, wOut)]);
    }
}
/// <summary>Ocular-shell per-frame result (scrim + pan).</summary>
public sealed class CamF
{
    public double Scrim, Ex, Ey, Er;
    /// <summary>
    /// These default to 1, so a new instance has no zoom or jitter scaling.
    /// </summary>
    public double Ez = 1, Jx = 1, Jy = 1;
}
