using System;
using System.Collections.Generic;
using System.Linq;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.Views.Cyviro;

// Состояние K2 — «две руки»: два пера рисуют сердечко одновременно, левое чуть позже.
public sealed class CamK2 : CamVariant
{
    private const double D0 = 0.98;
    private const double D = 0.80;
    /// <summary>
    /// The left pen starts 0.045 s later and uses a 0.755 s route instead of D = 0.80, so the two
    /// strokes end almost together.
    /// </summary>
    private const double Lag = 0.045;
    public override IReadOnlyList<(double T, string Kind)> Hapt { get; } = new (double T, string Kind)[]
    {
        (0.48, "splat"), (0.79, "tick"), (0.98, "tick"),
        (1.78, "click"),
        (2.14, "beat"), (2.62, "beat"), (2.84, "tick"),
        (3.64, "gulp"),
    };

    public CamK2() : base("cam_k2", new DropP(0.03, 0.20, 0.28, 3.02, 0.6, 0.26, 0.5, 0.3, false), true, 2.08) { }

    public override CamFrame Frame(double t, Lay2 l)
    {
        Emerge emerge = FxBlob.EmergeAt(t, P);
        CamF F = new CamF { Scrim = FxBlob.ExitScrim(t, Te) };

        // The heart is centred at gel x = 32, on the mascot's axis, so both routes are mirrored
        // around it.
        HeartAt cP0 = new HeartAt(CamVariant.G2sX(l, 0, 1, 32.0), CamVariant.G2sY(l, 0, 1, 1.8), 33 * l.S0, 0.0);

        Route r0 = FxInk.CamRoutes.K2R;
        Route r1 = FxInk.CamRoutes.K2L;
        double lag0 = (t - D0) / D;
        double lag1 = (t - D0 - Lag) / 0.755;
        double ic0 = FxInk.RouteIdx(r0, lag0);
        double ic1 = FxInk.RouteIdx(r1, lag1);

        double[] q0c = FxInk.RouteAt(r0, ic0);
        double[] q1c = FxInk.RouteAt(r1, ic1);
        double bx0 = cP0.MapX(q0c[0], q0c[1]);
        double by0 = cP0.MapY(q0c[0], q0c[1]);
        double bx1 = cP0.MapX(q1c[0], q1c[1]);
        double by1 = cP0.MapY(q1c[0], q1c[1]);
        double brdgX0 = CamVariant.S2gX(l, 0, 1, bx0);
        double brdgY0 = CamVariant.S2gY(l, 0, 1, by0);
        double brdgX1 = CamVariant.S2gX(l, 0, 1, bx1);
        double brdgY1 = CamVariant.S2gY(l, 0, 1, by1);

        double t1 = 1.78;

        // Short bump around 2.34 that half-closes the eyes (0.85 weight on Blink).
        double icon = FxConst.BumpD((t - 2.34) / 0.30);

        FxPose k = new FxPose();
        PoseInput kp = k.P;
        kp.T = t;
        kp.Gear = (140.0 * t) + (220.0 * FxConst.C01(lag0) * (t < t1 ? 1.0 : 0.0));
        CamVariant.KindFace(k, t, emerge);
        kp.Happy = FxConst.Ch(0, t, FxConst.K(emerge.Wake + 0.12, 0.4, 1, 9), FxConst.K(t1, 1, 1, 10));
        kp.Laugh = FxConst.Ch(0, t, FxConst.K(2.62, 0.5, 1, 10), FxConst.K(2.95, 0, 1, 9));
        kp.Heart = 1;
        kp.HGlow = FxConst.Ch(0.5, t, FxConst.K(2.62, 1, 1, 6));
        kp.HeartScale = 1.0 + (0.42 * FxConst.BeatFx(t - 2.62)) + (0.20 * FxConst.BeatFx(t - 2.84));
        kp.Cheeks = FxConst.Ch(0, t, FxConst.K(0.9, 0.6, 1, 6), FxConst.K(2.62, 1, 1, 8));
        // The lift holds while drawing; the second term adds a brief bump at t1, scaled by D =
        // 0.80.
        kp.Lift = (0.6 * FxConst.Ss((t - 0.9) / 0.12) * (1.0 - FxConst.Ss((t - t1 - 0.02) / 0.15))) + (D * FxConst.BumpD((t - t1) / 0.22));
        kp.Neck = FxConst.Ch(0.45, t, FxConst.K(0.9, 0.30, 0.6, 9), FxConst.K(2.30, 0.40, 0.7, 8));
        CyviroGeom.BlinkNow kbl = FxConst.BlinksFx(t, new (double, string)[] { (2.06, "normal") });
        kp.Blink = Math.Max(Math.Max(FxBlob.EyesOpen(t, emerge.Wake), kbl.Up), 0.85 * icon);
        kp.BlinkLow = kbl.Low;
        kp.BlinkBrow = kbl.Brow;
        kp.BlinkSq = kbl.Sq;

        double ktyk = FxPose.BodyTyOf(kp);
        CyviroGeom.Head kgeomk = FxPose.HeadGeomOf(kp);
        // Gaze follows the average height of the two pen tips.
        double ymeank = (brdgY0 + brdgY1) / 2;
        double geomk = FxConst.Ch(0, t, FxConst.K(emerge.Wake + 0.05, 1, D, 12));
        // After 2.30 the downward gaze fades out and a fixed 1.5 downward offset takes over until
        // about 2.90.
        kp.Gy = (geomk * Math.Max(-4, Math.Min(4, (ymeank - kgeomk.Y) * 0.25)) * (1.0 - FxConst.Ss((t - 2.30) / 0.20)))
            + (1.5 * FxConst.Ss((t - 2.30) / 0.25) * (1.0 - FxConst.Ss((t - 2.90) / 0.10)));

        double g0 = FxConst.Ch(0, t, FxConst.K(0.82, 1, 0.78, 15), FxConst.K(t1 + 0.05, 0, 0.7, 11));
        ArmDegExt ah0 = new ArmDegExt(14.0, 0.0);
        CupArms cup = CupArms.Make();
        double t0 = FxConst.Ch(0, t, FxConst.K(2.55, 1, 0.75, 11), FxConst.K(2.95, 0, 1, 9));
        ArmDegExt pH0 = CamVariant.PenArm(1, brdgX0, brdgY0, ktyk);
        // sg = −1 mirrors the arm calculation for the left hand.
        ArmDegExt pH1 = CamVariant.PenArm(-1, brdgX1, brdgY1, ktyk);
        ArmDegExt ah0r = CamVariant.LerpArm(ah0, pH0, g0);
        ArmDegExt ah1r = CamVariant.LerpArm(ah0, pH1, g0);
        kp.ArmR = FxConst.LerpD(ah0r.Deg, cup.R.Deg, t0);
        kp.ExtR = FxConst.LerpD(ah0r.Ext, cup.R.Ext, t0);
        kp.ArmL = FxConst.LerpD(ah1r.Deg, cup.L.Deg, t0);
        kp.ExtL = FxConst.LerpD(ah1r.Ext, cup.L.Ext, t0);

        double grip = FxConst.Ch(0.35, t, FxConst.K(0.84, 0, 1, 14), FxConst.K(t1 + 0.06, 0.6, 0.6, 12), FxConst.K(2.55, 1, 1, 12), FxConst.K(2.95, 0.35, 1, 8));
        kp.GripR = grip;
        kp.GripL = grip;

        double bb = FxConst.Ch(0, t, FxConst.K(2.30, 1, 0.9, 10));
        double er = CamVariant.G2sX(l, 0, 1, 32);
        double bl = CamVariant.G2sY(l, 0, 1, 55.2);
        double by = 8.88 * l.S0;
        // From 2.30 the heart shrinks toward 8.88·S0 (the pose heart's width) and moves to gel
        // (32, 55.2) shifted by body Ty, landing on the chest.
        double ch = FxConst.LerpD(1.0 + (0.12 * FxConst.BeatFx(t - 2.14)), by / cP0.W, bb);
        double ct = (er - cP0.X) * bb;
        // The BumpD term lifts the path by up to 5 % of screen height mid-flight so the move forms
        // an arc.
        double cw = ((bl + (ktyk * l.S0)) - cP0.Y) * bb - (0.05 * l.H * FxConst.BumpD(bb));
        // Rays exist only after t1; they start at the dip point, slightly raised, and grow over
        // 0.24 s.
        Rays cR = t > t1 ? new Rays(cP0.MapX(FxInk.Dip[0], FxInk.Dip[1]), cP0.MapY(FxInk.Dip[0], FxInk.Dip[1]) - (0.006 * l.H), FxConst.C01((t - t1) / 0.24), 0.1 * cP0.W) : null;

        double sw = Math.Max(3, 0.030 * cP0.W);
        Ink k1 = new Ink(cP0,
            new[]
            {
                new InkRoute(r0, ic0, FxInk.RouteIdx(r0, (t - D0 - Lag) / D), sw),
                new InkRoute(r1, ic1, FxInk.RouteIdx(r1, (t - D0 - Lag - Lag) / 0.755), sw),
            },
            1.0 - FxConst.Ss((t - t1) / 0.25),
            1.0 - (FxConst.Ss((t - 2d) / 0.3) * 0.6),
            new InkFill(
                FxConst.Ch(0, t, FxConst.K(t1 + 0.06, 1, 0.72, 9)),
                0,
                1,
                1),
            ch,
            ct,
            cw,
            ((t > 0.96) ? 1.0 : 0.0) * (1.0 - FxConst.Ss((bb - 0.86) / 0.14)),
            null,
            cR);

        return new CamFrame(F, k, Array.Empty<Part>(), emerge, k1, null, null, 0,
            g0 > 0.02, g0 > 0.02);
    }
}
