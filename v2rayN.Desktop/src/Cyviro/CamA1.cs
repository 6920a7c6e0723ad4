using System;
using System.Collections.Generic;

namespace v2rayN.Desktop.Views.Cyviro;

// State A1: lands angry, raises the right fist at the camera and shakes it three times; a vein
// pops on the head and steam puffs rise before the blob takes her back.
public sealed class CamA1 : CamVariant
{
    /// <summary>
    /// Shake times in seconds. They match the three "thud" entries in Hapt.
    /// </summary>
    private static readonly double[] Shakes = { 1.30, 1.55, 1.80 };

    public override IReadOnlyList<(double T, string Kind)> Hapt { get; } = new (double T, string Kind)[]
    {
        (0.48, "splat"), (0.79, "heavy"), (1.08, "click"), (1.30, "thud"), (1.55, "thud"), (1.80, "thud"), (2.10, "tick"), (3.00, "gulp"),
    };

    /// <summary>
    /// 1.55 is the middle shake's time.
    /// </summary>
    public CamA1() : base("cam_a1", new DropP(0.03, 0.2, 0.28, 2.46, 0.5, 0.32, 0.45, 0.3, true), false, 1.55) { }

    public override CamFrame Frame(double t, Lay2 l)
    {
        Emerge emerge = FxBlob.EmergeAt(t, P);
        double punch = 0;
        // punch adds one Kick per shake, each starting where t - s reaches 0.
        foreach (var s in Shakes) punch += FxConst.Kick(t - s, 14, 0.45);
        CamF F = new CamF
        {
            Scrim = FxBlob.ExitScrim(t, Te),
            // every shake pushes the whole figure a little toward the camera
            Ez = 1 + 0.05 * punch,
            Ey = -0.02 * l.H * punch,
        };

        FxPose k = new FxPose();
        PoseInput kp = k.P;
        kp.T = t;
        kp.Gear = 300.0 * t;
        kp.Heart = 1;
        kp.HGlow = 0.2;
        kp.HeartScale = 1.0 + 0.1 * punch;
        k.Anger = FxConst.Ch(0, t, FxConst.K(emerge.Wake + 0.1, 1, 0.7, 12));
        kp.Cheeks = FxConst.Ch(0, t, FxConst.K(1.0, 0.8, 1, 8), FxConst.K(2.2, 0, 1, 8));
        kp.Proud = 0.4 * k.Anger;
        kp.Neck = FxConst.Ch(0.45, t, FxConst.K(1.0, 0.7, 0.6, 10), FxConst.K(2.25, 0.45, 1, 8));
        kp.Crouch = 0.35 * punch;
        CamVariant.Blink(k, t, emerge, (1.95, "second"));
        // glare straight up into the camera
        CyviroGeom.Head head = FxPose.HeadGeomOf(kp);
        double gaze = FxConst.Ch(0, t, FxConst.K(emerge.Wake, 1, 0.8, 12));
        // The gaze offset is scaled by 0.22 and clamped to ±4. For example, a gap of 30 gives 6.6,
        // which is clamped to 4.
        kp.Gy = gaze * Math.Max(-4, Math.Min(4, (CamVariant.S2gY(l, 0, 1, l.Src.Y) - head.Y) * 0.22));
        // The 30 rad/s wobble scales with punch, so it shows only during the shakes.
        kp.Tilt = -6 * gaze + 3 * Math.Sin(t * 30) * punch;

        // the right arm goes up and shakes; the left stays clenched at the side
        double up = FxConst.Ch(0, t, FxConst.K(1.02, 1, 0.6, 14), FxConst.K(2.15, 0, 1, 10));
        kp.ArmR = FxConst.LerpD(14, 150 + 10 * punch, up);
        kp.ExtR = 0.4 * up;
        kp.GripR = FxConst.LerpD(0.35, 1, up);
        kp.ElbowR = -20 * punch * up;
        kp.ArmL = 18;
        kp.GripL = 0.9;

        FxFist fist = new FxFist(FxConst.Ch(0, t, FxConst.K(1.06, 1, 0.6, 16), FxConst.K(2.15, 0, 1, 12)),
            FxConst.Ch(1, t, FxConst.K(1.12, 0, 1, 18), FxConst.K(2.10, 1, 1, 12)), 0.25 * punch);

        var parts = new List<Part>();
        double vein = FxConst.Ch(0, t, FxConst.K(1.10, 1, 0.4, 18), FxConst.K(2.20, 0, 1, 10));
        // Near-zero opacity adds no part at all.
        if (vein > 0.003)
            parts.Add(new Part("vein", S: 0.55 * (1 + 0.2 * punch), R: 20, O: vein, Grid: true, Head: true, Dx: 8.5, Dy: -9));
        foreach (var at in new[] { 1.40, 1.90 })
        {
            double tau = t - at;
            // Each puff lives 0.7 s. (tau - 0.3) / 0.4 runs from 0 to 1 over its last 0.4 s as it
            // fades.
            if (tau < 0 || tau > 0.7) continue;
            parts.Add(new Part("puff", S: 0.5 + 0.6 * tau, O: 1 - FxConst.Ss((tau - 0.3) / 0.4), Grid: true, Head: true,
                Dx: -10 - 6 * tau, Dy: -12 - 14 * tau));
            // The mirror of the first puff: rotated 180 and drifting right instead of left.
            parts.Add(new Part("puff", S: 0.5 + 0.6 * tau, R: 180, O: 1 - FxConst.Ss((tau - 0.3) / 0.4), Grid: true, Head: true,
                Dx: 12 + 6 * tau, Dy: -12 - 14 * tau));
        }

        // The second-to-last flag holds only while the arm is more than a tenth of the way up.
        return new CamFrame(F, k, parts, emerge, null, fist, null, FxConst.Ch(0, t, FxConst.K(1.3, 1, 0.5, 12), FxConst.K(2.0, 0, 1, 10)), up > 0.1, false);
    }
}
