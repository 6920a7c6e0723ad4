using System;
using System.Collections.Generic;

namespace v2rayN.Desktop.Views.Cyviro;

// State A2: lands angry and stamps three times with both fists down at her sides; each stamp
// kicks up dust, the cheeks huff and a vein throbs on the head.
public sealed class CamA2 : CamVariant
{
    /// <summary>
    /// Stamp times in seconds. They match the three "thud" entries in Hapt.
    /// </summary>
    private static readonly double[] Stamps = { 1.10, 1.42, 1.74 };

    public override IReadOnlyList<(double T, string Kind)> Hapt { get; } = new (double T, string Kind)[]
    {
        (0.48, "splat"), (0.79, "heavy"), (1.10, "thud"), (1.42, "thud"), (1.74, "thud"), (2.05, "swish"), (2.96, "gulp"),
    };

    public CamA2() : base("cam_a2", new DropP(0.03, 0.2, 0.28, 2.42, 0.5, 0.32, 0.45, 0.3, true), false, 1.42) { }

    public override CamFrame Frame(double t, Lay2 l)
    {
        Emerge emerge = FxBlob.EmergeAt(t, P);
        double hop = 0, land = 0;
        foreach (var s in Stamps)
        {
            // up over the 0.16 s before the stamp, then the landing kick
            hop += 3.2 * FxConst.BumpD((t - s + 0.16) / 0.16);
            land += FxConst.Kick(t - s, 18, 0.4);
        }
        // Each landing pushes the figure down by 1.2% of the height per unit of land and squashes
        // it 4% vertically.
        CamF F = new CamF { Scrim = FxBlob.ExitScrim(t, Te), Ey = 0.012 * l.H * land, Jy = 1 - 0.04 * land };

        FxPose k = new FxPose();
        PoseInput kp = k.P;
        kp.T = t;
        kp.Gear = 420.0 * t;
        kp.Heart = 1;
        kp.HGlow = 0.2;
        kp.HeartScale = 1.0 + 0.08 * land;
        k.Anger = FxConst.Ch(0, t, FxConst.K(emerge.Wake + 0.1, 1, 0.7, 12));
        kp.Hop = hop;
        kp.Crouch = 0.5 * land;
        // The first foot lifts three times as high as the second.
        kp.FeetUp = new[] { 1.5 * hop, 0.5 * hop };
        kp.Cheeks = FxConst.Ch(0, t, FxConst.K(0.95, 1, 1, 8), FxConst.K(2.1, 0, 1, 8));
        kp.Neck = FxConst.Ch(0.45, t, FxConst.K(0.95, 0.3, 0.7, 10), FxConst.K(2.1, 0.45, 1, 8));
        kp.Gy = 1.8 * FxConst.Ch(0, t, FxConst.K(emerge.Wake, 1, 0.8, 12));
        kp.Tilt = 4 * Math.Sin(t * 24) * land;
        CamVariant.Blink(k, t, emerge, (1.98, "second"));

        // both arms pressed down and out, fists tight
        double down = FxConst.Ch(0, t, FxConst.K(0.95, 1, 0.7, 14), FxConst.K(2.05, 0, 1, 10));
        kp.ArmR = FxConst.LerpD(14, 38 + 6 * land, down);
        kp.ArmL = FxConst.LerpD(14, 38 + 6 * land, down);
        kp.ExtR = kp.ExtL = 0.3 * down;
        kp.GripR = kp.GripL = FxConst.LerpD(0.35, 1, down);

        FxFist fist = new FxFist(0.8 * down, 0, 0.2 * land);

        var parts = new List<Part>();
        for (int i = 0; i < Stamps.Length; i++)
        {
            double tau = t - Stamps[i];
            // Each dust burst lives 0.5 s and fades over its last 0.35 s.
            if (tau < 0 || tau > 0.5) continue;
            double o = 1 - FxConst.Ss((tau - 0.15) / 0.35);
            // The two clouds mirror about X = 32 and spread outward. At tau 0.5 they are 27 units
            // off centre, and Y rises by at most 2.5 units, reached at that same point.
            foreach (var side in new[] { -1.0, 1.0 })
                parts.Add(new Part("dust", S: 1 + 1.6 * tau, O: o, Grid: true, Back: true,
                    X: 32 + side * (12 + 30 * tau), Y: 79 - 10 * tau * (1 - tau)));
        }
        // Throbs between 0.2 and 1.0, so the vein's size runs from 0.2 to 0.6.
        double vein = 0.6 + 0.4 * Math.Sin(t * 9);
        double veinO = FxConst.Ch(0, t, FxConst.K(1.05, 1, 0.5, 16), FxConst.K(2.1, 0, 1, 10));
        if (veinO > 0.003)
            parts.Add(new Part("vein", S: 0.5 * vein + 0.1, R: -15, O: veinO, Grid: true, Head: true, Dx: -8.5, Dy: -9.5));

        // The same fist is passed for both hands, since both are clenched alike.
        return new CamFrame(F, k, parts, emerge, null, fist, fist, FxConst.Ch(0, t, FxConst.K(1.0, 1, 0.5, 12), FxConst.K(2.0, 0, 1, 10)), false, false);
    }
}
