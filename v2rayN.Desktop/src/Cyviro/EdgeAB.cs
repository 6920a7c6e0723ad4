/*
 * Builds one animation frame for time t from layout l: a body transform, a pose with an angry
 * face, arms that rise into clenched fists, and a deferred list of vein primitives drawn from head
 * anchors. Hapt lists timed (time, kind) cues. Before t = 0.68 the body holds one placement; from
 * then on a second placement applies, and its scale swells with the press and scold pulses. Those
 * pulses also scale the right and left fists.
 */
using Avalonia;
using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro;

public sealed class EdgeAB : EdgeVariant
{
    public override System.Collections.Generic.IReadOnlyList<(double at, string kind)> Hapt { get; } = new (double, string)[] { (0.14d, "tick"), (0.5d, "tick"), (1, "heavy"), (1.2d, "click"), (1.76d, "click"), (2.22d, "tick"), (2.62d, "swish") };
    public EdgeAB() : base("edge_aB", 3.25d, 2.55d, false, 1.62d) { }
    public override EdgeFrame Frame(double t, Lay3 l)
    {
        double W = l.W, H = l.H, S0 = l.S0;
        // This one threshold switches the body placement and gates the raised arms, fists, hop, Gx
        // and the base of Tilt.
        bool inBurst = t >= 0.68d;
        // chaotic nervous mash on the button
        double press = FxConst.Kick(t - 1.2d, 16d, 0.5d) + FxConst.Kick(t - 1.76d, 16d, 0.5d);
        // The scold pulses fall 0.28 after each press, so the right fist (press) and left fist
        // (scold) alternate.
        double scold = FxConst.Kick(t - 1.48d, 16d, 0.5d) + FxConst.Kick(t - 2.04d, 16d, 0.5d);
        double beg = FxConst.Ss((t - 1.15d) / 0.12d) * (1d - FxConst.Ss((t - 2.15d) / 0.15d));
        // The sine period is 1 / 1.8 ≈ 0.556 s and starts at zero at t = 1.15. A quarter period
        // later, at t ≈ 1.29, shake equals 6 * beg.
        double shake = 6d * System.Math.Sin(3.6d * System.Math.PI * (t - 1.15d)) * beg;
        EdgeT u;
        if (!inBurst)
        {
            u = new EdgeT(-18 * S0, 0.56d * H, FxConst.Ch(0d, t, FxConst.K(0.12d, 32d, 0.5d, 16d), FxConst.K(0.5d, 0d, 0.9d, 18d)), S0);
        }
        else
        {
            // The scale grows by 0.03 for each unit of pulse on top of 1.16 and multiplies S0.
            double burst = 1.16d + 0.03d * (press + scold);
            u = new EdgeT(FxConst.Ch(-40 * S0, t, FxConst.K(0.72d, 0.34d * W, 0.62d, 11d), FxConst.K(Te + 0.04d, -42 * S0, 0.86d, 13d)), 0.88d * H, FxConst.Ch(18d, t, FxConst.K(0.72d, 4d, 0.55d, 10d), FxConst.K(Te, 18d, 0.8d, 12d)) + shake, S0 * burst);
        }
        FxPose xp = new FxPose(); PoseInput p = xp.P;
        p.T = t; p.Gear = 520 * t; p.Heart = 1d; p.HGlow = .12d;
        EdgeVariant.AngryFace(xp, t, 0.12d);
        // both arms also UP, fists clenched (fingers curled)
        double raised = inBurst ? FxConst.StepResp(t - 0.8d, 0.55d, 13d) * (1d - FxConst.Ss((t - 2.4d) / 0.12d)) : 0d;
        double rage = FxConst.Ch(0d, t, FxConst.K(2.2d, 1d, 0.6d, 9d));
        CyviroGeom.BlinkNow bl = FxConst.BlinksFx(t, (0.3d, "second"), (1.6d, "normal"));
        double ty0 = FxPose.BodyTyOf(p);
        Raised rA = EdgeVariant.RaiseArm(u, 1d, ty0);
        Raised lA = EdgeVariant.RaiseArm(u, -1d, ty0);
        // raised is the blend weight between the rest arm and the raised arm. The wrists use the
        // same weight so they move in step.
        ArmIk arA = EdgeVariant.MixArm(EdgeVariant.Arm(14d), rA.A, raised);
        ArmIk alA = EdgeVariant.MixArm(EdgeVariant.Arm(14d), lA.A, raised);
        p.ArmR = arA.Deg; p.ElbowR = arA.Elbow; p.ExtR = arA.Ext; p.WristR = rA.Wrist * raised;
        p.ArmL = alA.Deg; p.ElbowL = alA.Elbow; p.ExtL = alA.Ext; p.WristL = lA.Wrist * raised;
        p.GripR = 0.1d; p.GripL = 0.1d; // fists clench HARD once up
        p.Turn = -0.6d * rage;
        p.Proud = 0.7d * rage;
        // Before the burst shake is still zero, because beg only rises from 1.15, so Tilt reduces
        // to 8 - 6 * rage.
        p.Gy = -1.6d * rage; p.Gx = inBurst ? -1.4d * rage : 1.5d; p.Tilt = (inBurst ? 0d : 8d) - 0.5d * shake - 6d * rage;
        // eyes WIDE when huffing
        EdgeVariant.BlinkInto(xp, bl, System.Math.Max(bl.Up, 0.45d * rage));
        p.Cheeks = FxConst.Ch(0d, t, FxConst.K(0.9d, 1d, 0.6d, 9d), FxConst.K(2.4d, 0d, 1d, 8d));
        p.Hop = inBurst ? 1.6d * FxConst.Kick(t - 0.74d, 12d, 0.45d) : 0d;
        p.HeartScale = 1d + 0.08 * FxConst.BeatFx(t - 1.3d);
        // The first value exists only during the burst and is released after 2.4. The last value
        // is 1.2 at a full press.
        FxFist fistR = new FxFist(inBurst ? FxConst.StepResp(t - 0.88d, 0.6d, 18d) * (1d - FxConst.Ss((t - 2.4d) / 0.1d)) : 0d, FxConst.C01(FxConst.StepResp(t - 0.96d, 0.42d, 17d) - FxConst.StepResp(t - 2.32d, 1d, 24d)), 0d, 1 + 0.2 * press);
        FxFist fistL = new FxFist(inBurst ? FxConst.StepResp(t - 0.92d, 0.6d, 18d) * (1d - FxConst.Ss((t - 2.4d) / 0.1d)) : 0d, FxConst.C01(FxConst.StepResp(t - 1.04d, 0.42d, 17d) - FxConst.StepResp(t - 2.32d, 1d, 24d)), 0d, 1 + 0.2 * scold);
        // The closure captures t and u and is called later with the head anchors hs.
        return new EdgeFrame(u, xp, FxConst.Ch(0d, t, FxConst.K(0d, 1d, 1d, 12d), FxConst.K(Te + 0.12d, 0d, 1d, 8d)), FxConst.Ch(0d, t, FxConst.K(0.9d, 1d, 0.45d, 11d), FxConst.K(2.4d, 0d, 1d, 10d)), fistR, fistL, (hs, pp) =>
        {
            var list = new System.Collections.Generic.List<Prim>();
            // No vein is drawn before 1.18 or after Te.
            if (t < 1.18d || t > Te) return list;
            // The width swells by up to 18% around 1.62 and 2.
            double sw = u.S * 0.95d * FxConst.StepResp(t - 1.18d, 0.42d, 16d) * (1d + 0.18d * FxConst.BumpD((t - 1.62d) / 0.2d) + 0.18d * FxConst.BumpD((t - 2d) / 0.2d));
            return new System.Collections.Generic.List<Prim> { new Prim(FxConst.Vein, null, false, Svg.Rgb("#FF6B6B", 1d), 1.05d, 1d - FxConst.Ss((t - Te + 0.1d) / 0.12d), true, false, null, new Tf(hs.VeinX, hs.VeinY, u.Er + 8d, sw)) };
        });
    }
}
