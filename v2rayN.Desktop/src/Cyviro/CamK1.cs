/*
 * Computes one frame of the single-hand heart scene from t and the layout alone. A pen traces the
 * K1 ink route while the arm, gaze and head tilt follow its tip. The finished heart then grows and
 * moves toward the screen center. Route points are placed on screen through the HeartAt, then
 * converted back to gel units with S2gX/S2gY, because the pose and arm math work in gel units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.Views.Cyviro;

// Состояние K1: одна рука рисует сердечко чернилами, затем сердце уходит в камеру.
public sealed class CamK1 : CamVariant
{
    /// <summary>
    /// Drawing starts at D0 and lasts D seconds, so the stroke runs from t = 0.98 to 1.98; CuspTime
    /// gets the same pair.
    /// </summary>
    private const double D0 = 0.98;
    private const double D = 1;
    public override IReadOnlyList<(double T, string Kind)> Hapt => HaptL.Value.Select(h => (h.T, h.Kind)).ToList();

    public CamK1() : base("cam_k1", new DropP(0.03, 0.2, 0.28, 3.18, 0.6, 0.26, 0.5, 0.3, false), true, 2.3) { }

    /// <summary>
    /// Lazy delays the CuspTime call until Hapt is first read; that tick's time comes from the same
    /// route, D0 and D that Frame uses, so it stays in step with the drawn stroke.
    /// </summary>
    private static readonly Lazy<(double T, string Kind)[]> HaptL = new Lazy<(double T, string Kind)[]>(() => new (double T, string Kind)[]
    {
        (0.48, "splat"), (0.79, "tick"), (D0, "tick"), (FxInk.CuspTime(FxInk.CamRoutes.K1, D0, D, true), "tick"),
        (1.98, "click"), (2.36, "beat"), (2.58, "beat"), (2.72, "rise"), (2.98, "heavy"), (3.80, "gulp"),
    });

    public override CamFrame Frame(double t, Lay2 l)
    {
        Emerge emerge = FxBlob.EmergeAt(t, P);
        double W = l.W;
        double H = l.H;
        CamF F = new CamF
        {
            Scrim = FxBlob.ExitScrim(t, Te),
            Ez = FxConst.Ch(1, t, FxConst.K(2.72, 1.04, 0.7, 8), FxConst.K(3.00, 1, 1, 8)),
        };

        double cuspHx = CamVariant.G2sX(l, 0, 1, 38.5);
        double cuspHy = CamVariant.G2sY(l, 0, 1, 1.5);
        double cuspRr = 36.0 * l.S0;

        HeartAt cP0 = new HeartAt(cuspHx, cuspHy, cuspRr, -6.0);
        Route r0 = FxInk.CamRoutes.K1;
        // Route progress is (t − D0)/D, e.g. t = 1.48 gives 0.5; iT0 is the same index taken 0.05
        // s earlier and goes to InkRoute with ic0.
        double ic0 = FxInk.RouteIdx(r0, (t - D0) / D);
        double iT0 = FxInk.RouteIdx(r0, (t - D0 - 0.05) / D);
        double[] q0c = FxInk.RouteAt(r0, ic0);
        double bx0 = cP0.MapX(q0c[0], q0c[1]);
        double by0 = cP0.MapY(q0c[0], q0c[1]);
        double penGx = CamVariant.S2gX(l, 0, 1, bx0);
        double penGy = CamVariant.S2gY(l, 0, 1, by0);

        CupArms cup = CupArms.Make();

        FxPose k = new FxPose();
        PoseInput kp = k.P;
        kp.T = t;
        // The extra 260 term follows drawing progress and is added only before t = 1.98, the end
        // of the stroke.
        kp.Gear = (140.0 * t) + (260.0 * FxConst.C01((t - D0) / D) * (t < 1.98 ? 1.0 : 0.0));
        CamVariant.KindFace(k, t, emerge);
        // Overwrites the Happy value that KindFace just set, so it must stay after that call.
        kp.Happy = FxConst.Ch(0, t, FxConst.K(emerge.Wake + 0.12, 0.45, 1, 9), FxConst.K(D0, 0.15, 1, 8), FxConst.K(2.00, 1, 1, 9));
        kp.Heart = 1;
        kp.HGlow = FxConst.Ch(0.5, t, FxConst.K(2, 1, 1, 6));

        // Сердечко: два удара — 2.36 и 2.58.
        kp.HeartScale = 1.0 + (0.18 * FxConst.BeatFx(t - 2.36)) + (0.18 * FxConst.BeatFx(t - 2.58));
        kp.Lift = 0.7 * FxConst.Ss((t - 0.9) / 0.12) * (1.0 - FxConst.Ss((t - 2.0) / 0.15));
        kp.Neck = FxConst.Ch(0.45, t, FxConst.K(0.90, 0.62, 0.6, 9), FxConst.K(2.10, 0.50, 0.7, 8));
        CamVariant.Blink(k, t, emerge, (2.22, "normal"));

        // Взгляд — за кончиком пера, после 2.08 — на центр сердечка.
        double ty = FxPose.BodyTyOf(kp);
        CyviroGeom.Head head = FxPose.HeadGeomOf(kp);
        double kviewx = (t < 2.08) ? penGx : CamVariant.S2gX(l, 0, 1, cP0.X);
        double kviewy = (t < 2.08) ? penGy : CamVariant.S2gY(l, 0, 1, cP0.Y);
        double gazeK = FxConst.Ch(0, t, FxConst.K(emerge.Wake + 0.05, 1, 0.8, 12));
        // Gaze offsets are clamped: a target 10 units right of the head gives 3, while 30 units
        // would give 9 and is cut to 5; Gy uses factor 0.22 and a ±4 limit.
        kp.Gx = gazeK * Math.Max(-5, Math.Min(5, (kviewx - head.X) * 0.3));
        kp.Gy = gazeK * Math.Max(-4, Math.Min(4, (kviewy - head.Y) * 0.22));
        // Tilt leans toward the pen relative to x = 34: penGx = 44 gives 2, clamped to ±6 before
        // the Ch envelope multiplies it.
        kp.Tilt = FxConst.Ch(0, t, FxConst.K(0.88, 1, 1, 10), FxConst.K(2.05, 0, 0.8, 9)) * Math.Max(-6, Math.Min(6, (penGx - 34.0) * 0.2));

        ArmDegExt rest = new ArmDegExt(14.0, 0.0);
        double g0 = FxConst.Ch(0, t, FxConst.K(0.82, 1, 0.78, 15), FxConst.K(2.02, 0, 0.72, 11));
        ArmDegExt pen = CamVariant.PenArm(1, penGx, penGy, ty);
        ArmDegExt armR = CamVariant.LerpArm(rest, pen, g0);

        double sendOffK = FxConst.Ch(0, t, FxConst.K(2.66, 1, 0.55, 12), FxConst.K(3.00, 0, 0.9, 9));
        double u = FxConst.Ch(0, t, FxConst.K(2.12, 1, 0.8, 10), FxConst.K(3.05, 0, 1, 9));
        // Scaling by (1 − g0) keeps the cup pose from taking over while the pen still holds the
        // arm; sendOffK then swings both arms to 128° for the send-off.
        kp.ArmR = FxConst.LerpD(FxConst.LerpD(armR.Deg, cup.R.Deg, u * (1.0 - g0)), 128.0, sendOffK);
        kp.ExtR = FxConst.LerpD(FxConst.LerpD(armR.Ext, cup.R.Ext, u * (1.0 - g0)), 0.45, sendOffK);
        kp.GripR = FxConst.LerpD(FxConst.Ch(0.35, t, FxConst.K(0.84, 0.0, 1, 14), FxConst.K(2.04, 0.35, 1, 10)), 1.0, sendOffK);
        // The left arm never holds a pen; it is keyed toward the cup pose from 2.12 and back to
        // 14° at 3.05, then swung with the right arm by sendOffK.
        kp.ArmL = FxConst.LerpD(FxConst.Ch(14.0, t, FxConst.K(2.12, cup.L.Deg, 0.8, 10), FxConst.K(3.05, 14, 1, 8)), 128.0, sendOffK);
        kp.ExtL = FxConst.LerpD(FxConst.Ch(0.0, t, FxConst.K(2.12, cup.L.Ext, 1, 10), FxConst.K(3.05, 0, 1, 8)), 0.45, sendOffK);
        kp.GripL = FxConst.LerpD(FxConst.Ch(0.35, t, FxConst.K(2.12, 1.0, 1, 12), FxConst.K(3.05, 0.35, 1, 8)), 1.0, sendOffK);

        kp.Crouch = 0.30 * FxConst.Kick(t - 2.68, 15.0, 0.45);

        // Вынос сердечка в камеру: рост до ×3.6 и угасание к концу.
        double kTrav = (t > 2.70) ? FxConst.C01((t - 2.70) / 0.32) : 0;
        // The quadratic keeps early growth slow: kTrav = 0.5 gives 1 + 2.6·0.25 = 1.65.
        double kTravW = 1.0 + (2.60 * kTrav * kTrav);
        double kTravFade = 1.0 - FxConst.Ss((kTrav - 0.55) / 0.45);
        double kBrS = (1.0 + (0.13 * FxConst.BeatFx(t - 2.36)) + (0.13 * FxConst.BeatFx(t - 2.58))) * kTravW;
        // The offsets move the heart center by kTrav of the gap to (W/2, 0.4·H), so it reaches
        // that point exactly at kTrav = 1. Alpha is zero until t = 0.96, just before drawing
        // starts at 0.98. The first opacity term begins to fall once the stroke ends at D0 + D.
        Ink ink = new Ink(cP0,
            new[]
            {
                new InkRoute(r0, ic0, iT0, Math.Max(3, 0.032 * cP0.W)),
            },
            1.0 - FxConst.Ss((t - D0 - D) / 0.25),
            1.0 - (FxConst.Ss((t - 2.25) / 0.30) * 0.55),
            new InkFill(
                FxConst.Ch(0, t, FxConst.K(2.0, 1, 0.72, 8.5)),
                11.0 * FxConst.Kick(t - 2.06, 9.0, 0.28),
                1,
                1),
            kBrS,
            (W / 2.0 - cP0.X) * kTrav,
            (0.40 * H - cP0.Y) * kTrav,
            kTravFade * ((t > 0.96) ? 1.0 : 0.0),
            null,
            null);

        // The first trailing flag is true while g0 exceeds 0.02; the second is always false here.
        return new CamFrame(F, k, Array.Empty<Part>(), emerge, ink, null, null, 0,
            g0 > 0.02, false);
    }
}
