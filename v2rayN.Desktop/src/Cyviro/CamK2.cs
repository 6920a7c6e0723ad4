/*
 * Computes a frame of the two-hand heart scene from t alone. Right and left pens trace the K2R and
 * K2L routes, and both arms follow their tips. Once drawing ends, the heart shrinks onto the
 * character's chest while rays appear at its dip. Pen points go from screen to gel units as in the
 * single-hand scene, and Hapt is a fixed timed list.
 */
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

        HeartAt cP0 = new HeartAt(CamVariant.G2sX(l, 0, 1, 32.0), CamVariant.G2sY(l, 0, 1, 1.8), 33 * l.S0, 0.0);

        Route r0 = FxInk.CamRoutes.K2R;
        Route r1 = FxInk.CamRoutes.K2L;
        double u0 = (t - D0) / D;
        // The left pen starts Lag later and spans 0.755 s instead of 0.80, so both strokes finish
        // together: 0.98 + 0.80 = 0.98 + 0.045 + 0.755 = 1.78.
        double u1 = (t - D0 - Lag) / 0.755;
        double ic0 = FxInk.RouteIdx(r0, u0);
        double ic1 = FxInk.RouteIdx(r1, u1);

        double[] q0c = FxInk.RouteAt(r0, ic0);
        double[] q1c = FxInk.RouteAt(r1, ic1);
        double bx0 = cP0.MapX(q0c[0], q0c[1]);
        double by0 = cP0.MapY(q0c[0], q0c[1]);
        double bx1 = cP0.MapX(q1c[0], q1c[1]);
        double by1 = cP0.MapY(q1c[0], q1c[1]);
        double penGx0 = CamVariant.S2gX(l, 0, 1, bx0);
        double penGy0 = CamVariant.S2gY(l, 0, 1, by0);
        double penGx1 = CamVariant.S2gX(l, 0, 1, bx1);
        double penGy1 = CamVariant.S2gY(l, 0, 1, by1);

        // t1 is that shared end of drawing; the gear boost, happiness, lift bump, pen release, ink
        // fade and rays all key off it.
        double t1 = 1.78;

        double squint = FxConst.BumpD((t - 2.34) / 0.30);

        FxPose k = new FxPose();
        PoseInput kp = k.P;
        kp.T = t;
        kp.Gear = (140.0 * t) + (220.0 * FxConst.C01(u0) * (t < t1 ? 1.0 : 0.0));
        CamVariant.KindFace(k, t, emerge);
        kp.Happy = FxConst.Ch(0, t, FxConst.K(emerge.Wake + 0.12, 0.4, 1, 9), FxConst.K(t1, 1, 1, 10));
        kp.Laugh = FxConst.Ch(0, t, FxConst.K(2.62, 0.5, 1, 10), FxConst.K(2.95, 0, 1, 9));
        kp.Heart = 1;
        kp.HGlow = FxConst.Ch(0.5, t, FxConst.K(2.62, 1, 1, 6));
        kp.HeartScale = 1.0 + (0.42 * FxConst.BeatFx(t - 2.62)) + (0.20 * FxConst.BeatFx(t - 2.84));
        kp.Cheeks = FxConst.Ch(0, t, FxConst.K(0.9, 0.6, 1, 6), FxConst.K(2.62, 1, 1, 8));
        // The lift holds while drawing; the second term adds a brief bump at t1, scaled by 0.8.
        kp.Lift = (0.6 * FxConst.Ss((t - 0.9) / 0.12) * (1.0 - FxConst.Ss((t - t1 - 0.02) / 0.15))) + (0.8 * FxConst.BumpD((t - t1) / 0.22));
        kp.Neck = FxConst.Ch(0.45, t, FxConst.K(0.9, 0.30, 0.6, 9), FxConst.K(2.30, 0.40, 0.7, 8));
        CyviroGeom.BlinkNow blink = FxConst.BlinksFx(t, new (double, string)[] { (2.06, "normal") });
        // The eyes take the largest of three values: the wake-up opening, the scheduled blink, and
        // 0.85 of the squint bump near t = 2.34.
        kp.Blink = Math.Max(Math.Max(FxBlob.EyesOpen(t, emerge.Wake), blink.Up), 0.85 * squint);
        kp.BlinkLow = blink.Low;
        kp.BlinkBrow = blink.Brow;
        kp.BlinkSq = blink.Sq;

        double ty = FxPose.BodyTyOf(kp);
        CyviroGeom.Head head = FxPose.HeadGeomOf(kp);
        double ymeank = (penGy0 + penGy1) / 2;
        double gazeK = FxConst.Ch(0, t, FxConst.K(emerge.Wake + 0.05, 1, 0.8, 12));
        // Vertical gaze follows the mean height of the two pen tips, clamped to ±4, with weight 1
        // − Ss((t − 2.30)/0.20). The complementary weight brings in a fixed 1.5 offset, which is
        // cut again near 2.90.
        kp.Gy = (gazeK * Math.Max(-4, Math.Min(4, (ymeank - head.Y) * 0.25)) * (1.0 - FxConst.Ss((t - 2.30) / 0.20)))
            + (1.5 * FxConst.Ss((t - 2.30) / 0.25) * (1.0 - FxConst.Ss((t - 2.90) / 0.10)));

        // Both arms share one pen weight g0, released just after t1; cupK later blends both toward
        // the cup pose between 2.55 and 2.95.
        double g0 = FxConst.Ch(0, t, FxConst.K(0.82, 1, 0.78, 15), FxConst.K(t1 + 0.05, 0, 0.7, 11));
        ArmDegExt rest = new ArmDegExt(14.0, 0.0);
        CupArms cup = CupArms.Make();
        double cupK = FxConst.Ch(0, t, FxConst.K(2.55, 1, 0.75, 11), FxConst.K(2.95, 0, 1, 9));
        ArmDegExt penR = CamVariant.PenArm(1, penGx0, penGy0, ty);
        ArmDegExt penL = CamVariant.PenArm(-1, penGx1, penGy1, ty);
        ArmDegExt armR = CamVariant.LerpArm(rest, penR, g0);
        ArmDegExt armL = CamVariant.LerpArm(rest, penL, g0);
        kp.ArmR = FxConst.LerpD(armR.Deg, cup.R.Deg, cupK);
        kp.ExtR = FxConst.LerpD(armR.Ext, cup.R.Ext, cupK);
        kp.ArmL = FxConst.LerpD(armL.Deg, cup.L.Deg, cupK);
        kp.ExtL = FxConst.LerpD(armL.Ext, cup.L.Ext, cupK);

        double grip = FxConst.Ch(0.35, t, FxConst.K(0.84, 0, 1, 14), FxConst.K(t1 + 0.06, 0.6, 0.6, 12), FxConst.K(2.55, 1, 1, 12), FxConst.K(2.95, 0.35, 1, 8));
        kp.GripR = grip;
        kp.GripL = grip;

        double settle = FxConst.Ch(0, t, FxConst.K(2.30, 1, 0.9, 10));
        double chestX = CamVariant.G2sX(l, 0, 1, CyviroGeom.HeartCx);
        double chestY = CamVariant.G2sY(l, 0, 1, CyviroGeom.HeartCy);
        double chestW = 8.88 * l.S0;
        // zoom blends from the beat-pulsed scale to chestW / cP0.W, so at settle = 1 the heart is
        // exactly chestW wide. dx and dy likewise carry its center to the chest point, with chestY
        // shifted by the body offset ty·S0.
        double zoom = FxConst.LerpD(1.0 + (0.12 * FxConst.BeatFx(t - 2.14)), chestW / cP0.W, settle);
        double dx = (chestX - cP0.X) * settle;
        // The subtracted 0.05·H·BumpD(settle) term bends the vertical path during the move.
        double dy = ((chestY + (ty * l.S0)) - cP0.Y) * settle - (0.05 * l.H * FxConst.BumpD(settle));
        // Rays exist only after t1. They sit at the heart's Dip point mapped to screen, offset by
        // −0.006·H, and their strength is C01((t − t1)/0.24).
        Rays rays = t > t1 ? new Rays(cP0.MapX(FxInk.Dip[0], FxInk.Dip[1]), cP0.MapY(FxInk.Dip[0], FxInk.Dip[1]) - (0.006 * l.H), FxConst.C01((t - t1) / 0.24), 0.1 * cP0.W) : null;

        double sw = Math.Max(3, 0.030 * cP0.W);
        // Each tail index takes its route's progress one more Lag later, and both strokes share
        // the width max(3, 0.03·W). Alpha is zero before t = 0.96 and falls as settle goes from
        // 0.86 to 1, hiding the heart as it lands.
        Ink ink = new Ink(cP0,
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
            zoom,
            dx,
            dy,
            ((t > 0.96) ? 1.0 : 0.0) * (1.0 - FxConst.Ss((settle - 0.86) / 0.14)),
            null,
            rays);

        // Both trailing flags follow g0 > 0.02 here, unlike the single-hand scene.
        return new CamFrame(F, k, Array.Empty<Part>(), emerge, ink, null, null, 0,
            g0 > 0.02, g0 > 0.02);
    }
}
