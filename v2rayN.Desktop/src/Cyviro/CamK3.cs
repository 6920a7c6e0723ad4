using System;
using System.Collections.Generic;

namespace v2rayN.Desktop.Views.Cyviro;

// State K3: the cord is pulled down from the camera to the pen, the pen draws the heart in one
// unbroken stroke along route K3 while a dashed cursor runs ahead over the part still to draw,
// then the filled heart drops into the chest.
public sealed class CamK3 : CamVariant
{
    private const double D0 = 1.02;
    private const double D = 1.05;

    public override IReadOnlyList<(double T, string Kind)> Hapt { get; } = new (double T, string Kind)[]
    {
        (0.48, "splat"), (0.70, "tick"), (D0, "touch"), (2.07, "click"),
        (2.30, "beat"), (2.52, "beat"), (2.78, "rise"), (3.10, "heavy"),
    };

    public CamK3() : base("cam_k3", new DropP(0.03, 0.2, 0.28, 3.14, 0.6, 0.26, 0.5, 0.3, false), true, 2.3) { }

    public override CamFrame Frame(double t, Lay2 l)
    {
        Emerge emerge = FxBlob.EmergeAt(t, P);
        CamF F = new CamF { Scrim = FxBlob.ExitScrim(t, Te) };

        HeartAt cP0 = new HeartAt(CamVariant.G2sX(l, 0, 1, 32.0), CamVariant.G2sY(l, 0, 1, 1.8), 34 * l.S0, 0.0);
        Route r0 = FxInk.CamRoutes.K3;
        double ic0 = FxInk.RouteIdx(r0, (t - D0) / D);
        double[] q0 = FxInk.RouteAt(r0, ic0);
        double bx0 = cP0.MapX(q0[0], q0[1]);
        double by0 = cP0.MapY(q0[0], q0[1]);
        double penGx = CamVariant.S2gX(l, 0, 1, bx0);
        double penGy = CamVariant.S2gY(l, 0, 1, by0);
        double t1 = D0 + D;

        FxPose k = new FxPose();
        PoseInput kp = k.P;
        kp.T = t;
        kp.Gear = (140.0 * t) + (240.0 * FxConst.C01((t - D0) / D) * (t < t1 ? 1.0 : 0.0));
        CamVariant.KindFace(k, t, emerge);
        kp.Happy = FxConst.Ch(0, t, FxConst.K(emerge.Wake + 0.12, 0.4, 1, 9), FxConst.K(t1, 1, 1, 10));
        kp.Heart = 1;
        kp.HGlow = FxConst.Ch(0.5, t, FxConst.K(2.3, 1, 1, 6));
        kp.HeartScale = 1.0 + (0.18 * FxConst.BeatFx(t - 2.30)) + (0.18 * FxConst.BeatFx(t - 2.52));
        kp.Lift = 0.6 * FxConst.Ss((t - 0.9) / 0.12) * (1.0 - FxConst.Ss((t - t1 - 0.02) / 0.15));
        kp.Neck = FxConst.Ch(0.45, t, FxConst.K(0.90, 0.62, 0.6, 9), FxConst.K(2.20, 0.50, 0.7, 8));
        CamVariant.Blink(k, t, emerge, (2.40, "normal"));

        // gaze follows the cord down from the camera, then the pen
        double ty = FxPose.BodyTyOf(kp);
        CyviroGeom.Head head = FxPose.HeadGeomOf(kp);
        double srcGx = CamVariant.S2gX(l, 0, 1, l.Src.X), srcGy = CamVariant.S2gY(l, 0, 1, l.Src.Y);
        double pull = FxConst.Ss((t - 0.62) / 0.30);
        double viewX = FxConst.LerpD(srcGx, penGx, pull), viewY = FxConst.LerpD(srcGy, penGy, pull);
        double gazeK = FxConst.Ch(0, t, FxConst.K(emerge.Wake + 0.05, 1, 0.8, 12));
        kp.Gx = gazeK * Math.Max(-5, Math.Min(5, (viewX - head.X) * 0.3));
        kp.Gy = gazeK * Math.Max(-4, Math.Min(4, (viewY - head.Y) * 0.22));

        // the right hand catches the cord at 0.70 and carries the pen along the route
        ArmDegExt rest = new ArmDegExt(14.0, 0.0);
        double g0 = FxConst.Ch(0, t, FxConst.K(0.66, 1, 0.78, 15), FxConst.K(t1 + 0.05, 0, 0.72, 11));
        ArmDegExt pen = CamVariant.PenArm(1, penGx, penGy, ty);
        ArmDegExt ah = CamVariant.LerpArm(rest, pen, g0);
        CupArms cup = CupArms.Make();
        double u = FxConst.Ch(0, t, FxConst.K(t1 + 0.1, 1, 0.8, 10), FxConst.K(3.0, 0, 1, 9));
        kp.ArmR = FxConst.LerpD(ah.Deg, cup.R.Deg, u * (1.0 - g0));
        kp.ExtR = FxConst.LerpD(ah.Ext, cup.R.Ext, u * (1.0 - g0));
        kp.GripR = FxConst.Ch(0.35, t, FxConst.K(0.70, 0.0, 1, 14), FxConst.K(t1 + 0.06, 0.35, 1, 10));
        kp.ArmL = FxConst.Ch(14.0, t, FxConst.K(t1 + 0.1, cup.L.Deg, 0.8, 10), FxConst.K(3.0, 14, 1, 8));
        kp.ExtL = FxConst.Ch(0.0, t, FxConst.K(t1 + 0.1, cup.L.Ext, 1, 10), FxConst.K(3.0, 0, 1, 8));
        kp.GripL = FxConst.Ch(0.35, t, FxConst.K(t1 + 0.1, 1.0, 1, 12), FxConst.K(3.0, 0.35, 1, 8));
        kp.Crouch = 0.25 * FxConst.Kick(t - 2.74, 15.0, 0.45);

        // the cord: a straight drop from the camera to the start of the route, then the route up
        // to the pen; the cursor dashes run over the part still to draw until the pen starts
        double[] s0 = FxInk.RouteAt(r0, 0);
        double drop = FxConst.Ss((t - 0.62) / 0.30);
        double[][] camSeg = drop > 0.01
            ? new[] { new[] { l.Src.X, l.Src.Y }, new[] { FxConst.LerpD(l.Src.X, cP0.MapX(s0[0], s0[1]), drop), FxConst.LerpD(l.Src.Y, cP0.MapY(s0[0], s0[1]), drop) } }
            : null;
        double cordO = FxConst.Ss((t - 0.62) / 0.08) * (1.0 - FxConst.Ss((t - t1) / 0.22));
        double curO = FxConst.Ss((t - 0.80) / 0.12) * (1.0 - FxConst.Ss((t - D0) / 0.18));
        InkCord cord = new InkCord(r0, t >= D0 ? ic0 : -1, camSeg, cordO, Math.Max(0, t - 0.80), curO);

        // the filled heart shrinks onto the chest after the beats
        double settle = FxConst.Ch(0, t, FxConst.K(2.70, 1, 0.9, 10));
        double chestX = CamVariant.G2sX(l, 0, 1, CyviroGeom.HeartCx);
        double chestY = CamVariant.G2sY(l, 0, 1, CyviroGeom.HeartCy);
        double zoom = FxConst.LerpD(1.0 + (0.12 * FxConst.BeatFx(t - 2.30)), 8.88 * l.S0 / cP0.W, settle);
        double sw = Math.Max(3, 0.030 * cP0.W);
        Ink ink = new Ink(cP0,
            new[] { new InkRoute(r0, ic0, FxInk.RouteIdx(r0, (t - D0 - 0.05) / D), sw) },
            1.0 - FxConst.Ss((t - t1) / 0.25),
            1.0 - (FxConst.Ss((t - 2.3) / 0.3) * 0.6),
            new InkFill(FxConst.Ch(0, t, FxConst.K(t1 + 0.06, 1, 0.72, 9)), 8.0 * FxConst.Kick(t - t1 - 0.1, 9.0, 0.3), 1, 1),
            zoom,
            (chestX - cP0.X) * settle,
            ((chestY + (ty * l.S0)) - cP0.Y) * settle - (0.05 * l.H * FxConst.BumpD(settle)),
            ((t > 0.6) ? 1.0 : 0.0) * (1.0 - FxConst.Ss((settle - 0.86) / 0.14)),
            cord,
            null);

        return new CamFrame(F, k, Array.Empty<Part>(), emerge, ink, null, null, 0, g0 > 0.02, false);
    }
}
