namespace v2rayN.Desktop.Views.Cyviro;

// the angry stroke: she walks on along the wall and starts the ridge stroke (geo.ka), stalls at
// the curve's midness, fumes with both fists up, then scrubs the ink back out to the node and
// stomps off.
public sealed class EdgeAA : EdgeVariant {
	const double T0 = 0.9; // start of the ridge ink
	public EdgeAA() : base("edge_aA", 3.3, 2.8, false, 1.9) { }
	public override IReadOnlyList<(double at, string kind)> Hapt { get; } = [(0.13, "grip"), (0.9, "touch"), (1.5, "heavy"), (1.75, "click"), (2.05, "click"), (2.4, "swish")];

	public override EdgeFrame Frame(double t, Lay3 l) {
		double W = l.W, H = l.H, S0 = l.S0; GeoKA ka = l.KA; StrokeT st = ka.St;
		double tau = t - T0;
		// the pen stops where the curve turns (TB); the rage starts right there
		double stall = T0 + ka.TB;
		double rage = FxConst.Ch(0, t, FxConst.K(stall, 1, 0.5, 12));
		EdgeVariant.EdgeIn wa = EdgeVariant.EdgeInAt(t, S0, 0.03, 0.36, 0.10 * W, Te);
		EdgeT gT = new(wa.X, 0.92 * H, wa.Er + 3 * rage * System.Math.Sin(t * 40), S0 * (0.84 + 0.1 * rage));

		FxPose o = new();
		var p = o.P;
		p.T = t; p.Gear = 140 * t + 380 * rage * t; p.Heart = 1; p.HGlow = 0.15;
		EdgeVariant.AngryFace(o, t, stall);
		EdgeVariant.WalkPose(o, EdgeVariant.WalkAt(t, 0.38, 0.72), EdgeVariant.WalkAt(t, Te + 0.02, Te + 0.4, 0.12, 3));
		double ty = FxPose.BodyTyOf(p);
		double uTip = System.Math.Min(FxInk.UAtTime(st, tau), ka.Ub);
		// after the fists, the ink is scrubbed away from its start up to the node
		double scrub = FxConst.Ss((t - 2.1) / 0.45);
		double u0 = System.Math.Min(uTip, ka.Un * scrub);
		Sample tip = FxInk.PtAt(st, uTip);
		ArmIk sol = EdgeVariant.ArmTo(gT, 1, EdgeVariant.GrabX(t, 0.03), 0.92 * H - 33 * S0, ty);
		sol = EdgeVariant.MixArm(sol, EdgeVariant.ArmTo(gT, 1, tip.X, tip.Y, ty), FxConst.Ss((t - 0.6) / 0.2) * (1 - rage));
		double up = rage * (1 - FxConst.Ss((t - 2.05) / 0.15));
		Raised rA = EdgeVariant.RaiseArm(gT, 1, ty), lA = EdgeVariant.RaiseArm(gT, -1, ty);
		ArmIk ar = EdgeVariant.MixArm(sol, rA.A, up), al = EdgeVariant.MixArm(EdgeVariant.Arm(14), lA.A, up);
		p.ArmR = ar.Deg; p.ElbowR = ar.Elbow; p.ExtR = ar.Ext; p.WristR = rA.Wrist * up;
		p.ArmL = al.Deg; p.ElbowL = al.Elbow; p.ExtL = al.Ext; p.WristL = lA.Wrist * up;
		p.GripR = p.GripL = FxConst.LerpD(0.6, 0.1, rage);
		double[] look = EdgeVariant.GazeTo(gT, tip.X, tip.Y, W);
		p.Gx = look[0] * (1 - rage); p.Gy = look[1] * (1 - rage) - 1.2 * rage;
		p.Cheeks = FxConst.Ch(0, t, FxConst.K(stall, 1, 0.6, 9), FxConst.K(2.5, 0, 1, 8));
		p.Crouch = 0.3 * FxConst.Kick(t - stall, 14, 0.45);
		p.Hop = 1.4 * FxConst.Kick(t - T0 - ka.TN, 12, 0.45) * rage;
		p.HeartScale = 1 + 0.1 * FxConst.BeatFx(t - stall);
		EdgeVariant.BlinkInto(o, FxConst.BlinksFx(t, (0.5, "normal"), (1.6, "second")));

		FxFist fr = new(up * FxConst.Ss((t - stall - 0.1) / 0.1), FxConst.C01(FxConst.StepResp(t - stall - 0.15, 0.42, 17)), 0, 1 + 0.2 * FxConst.Kick(t - 1.75, 16, 0.5));
		FxFist fl = new(up * FxConst.Ss((t - stall - 0.15) / 0.1), FxConst.C01(FxConst.StepResp(t - stall - 0.2, 0.42, 17)), 0, 1 + 0.2 * FxConst.Kick(t - 2.05, 16, 0.5));
		return new EdgeFrame(gT, o, FxConst.Ch(0, t, FxConst.K(0, 1, 1, 12), FxConst.K(Te + 0.12, 0, 1, 8)),
			FxConst.Ch(0, t, FxConst.K(stall, 1, 0.45, 11), FxConst.K(2.3, 0, 1, 10)), fr, fl,
			(hs, pool) => {
				var list = new List<Prim>();
				// the stalled ink glows hot-red while she fumes, and goes as she scrubs it
				list.AddRange(FxInk.InkPrims(st, u0, uTip, pool, 1 - FxConst.Ss((t - 2.5) / 0.2), null, rage, 0.12, 0.97 - 0.4 * rage));
				if (rage > 0.05 && t < Te)
					list.Add(new Prim(FxConst.Vein, null, false, Svg.Rgb("#FF6B6B", 1d), 1.05d, rage * (1 - FxConst.Ss((t - Te + 0.1) / 0.12)), true, false, null,
						new Tf(hs.VeinX, hs.VeinY, gT.Er + 8, gT.S * 0.9)));
				return list; });
	}
}
