namespace v2rayN.Desktop.Views.Cyviro;

// the kind cord heart: she walks on pulling a cord in from the left edge along the lead-in
// (geo.kc), the cord sags from her hand to its end, then she draws the heart with it in one
// even stroke and the heart fills.
public sealed class EdgeKC : EdgeVariant {
	const double T0 = 1.32; // the heart stroke starts
	public EdgeKC() : base("edge_kC", 3.7, 3.15, true, 2.45) { }
	public override IReadOnlyList<(double at, string kind)> Hapt { get; } = [(0.1, "grip"), (0.5, "tick"), (1.32, "touch"), (2.32, "click"), (2.5, "beat"), (3.2, "swish")];

	public override EdgeFrame Frame(double t, Lay3 l) {
		double W = l.W, H = l.H, S0 = l.S0; GeoKC kc = l.KC;
		double tau = t - T0;
		EdgeVariant.EdgeIn wa = EdgeVariant.EdgeInAt(t, S0, 0.02, 0.40, kc.Tr.X, Te);
		EdgeT gT = new(wa.X, kc.Tr.Y, 0.25 * wa.Er, kc.Tr.S);

		FxPose o = new();
		var p = o.P;
		EdgeVariant.KindBase(o, t);
		EdgeVariant.WalkPose(o, EdgeVariant.WalkAt(t, 0.05, 0.45), EdgeVariant.WalkAt(t, Te + 0.02, Te + 0.4));
		double ty = FxPose.BodyTyOf(p);
		var lead = new Poly(kc.Lead);
		// the cord comes in along the lead-in up to the heart's start, then the pen draws the heart
		double pulled = lead.Len * FxConst.Ss((t - 0.15) / 1.1);
		double uTip = FxInk.UAtTime(kc.St, tau);
		Sample tip = FxInk.PtAt(kc.St, uTip);
		double[] end = tau > 0 ? new[] { tip.X, tip.Y } : FxInk.PolySub(lead, 0, pulled) is { Count: > 0 } sub ? sub[^1] : kc.E;
		double reach = FxConst.Ss((t - 0.3) / 0.2) * (1 - FxConst.Ss((t - 2.3) / 0.2));
		ArmIk aR = EdgeVariant.MixArm(EdgeVariant.Arm(20), EdgeVariant.ArmTo(gT, 1, end[0], end[1], ty), reach);
		double wave = t > 2.6 ? 1 : 0;
		var wv = WaveFx.Of(t - 2.6, 20, 0.9);
		p.ArmR = FxConst.LerpD(aR.Deg, wv.Deg, wave * wv.K); p.ElbowR = FxConst.LerpD(aR.Elbow, wv.Elbow, wave * wv.K); p.ExtR = aR.Ext * (1 - wave * wv.K);
		p.WristR = wave * wv.Wrist;
		p.GripR = FxConst.Ch(0.35, t, FxConst.K(0.3, 0.05, 1, 14), FxConst.K(2.3, 0.35, 1, 10));
		p.ArmL = 14 + 6 * FxConst.BumpD((t - 0.05) / 0.4);
		double[] look = EdgeVariant.GazeTo(gT, end[0], end[1], W);
		p.Gx = look[0] * reach; p.Gy = look[1] * reach;
		p.Curious = 0.5 * FxConst.BumpD((t - 0.2) / 1.0);
		p.Happy = FxConst.Ch(0.35, t, FxConst.K(2.32, 1, 1, 8));
		p.Cheeks = FxConst.Ch(0.2, t, FxConst.K(2.32, 1, 1, 6));
		p.HeartScale = 1 + 0.18 * FxConst.BeatFx(t - 2.5);
		p.HGlow = FxConst.Ch(0.5, t, FxConst.K(2.32, 1, 1, 6));
		EdgeVariant.BlinkInto(o, FxConst.BlinksFx(t, (0.9, "normal"), (2.6, "slow")));

		return new EdgeFrame(gT, o, FxConst.Ch(0, t, FxConst.K(0, 1, 1, 11), FxConst.K(Te + 0.18, 0, 1, 7)), 0, null, null,
			(hs, pool) => {
				var list = new List<Prim>();
				double fade = 1 - FxConst.Ss((t - 2.9) / 0.25);
				// the cord: the pulled part of the lead-in, then a sag from its end up to the hand
				var run = FxInk.PolySub(lead, 0, pulled);
				if (run.Count > 1 && fade > 0.003) {
					var cp = pool.Take();
					FxInk.Polyline(run, cp);
					double[] a = run[^1], hand = new[] { hs.RTipX, hs.RTipY };
					var sag = FxInk.QuadPts(a, FxInk.SagCtrl(a, hand), hand, 12);
					for (int k = 1; k < sag.Count; k++) cp.LineTo(sag[k][0], sag[k][1]);
					list.AddRange(FxInk.CordPrims(cp, kc.Cw * 1.6, fade * (1 - FxConst.Ss((t - 2.3) / 0.2))));
				}
				if (t > 2.32)
					list.Add(new Prim(kc.FillP, null, true, null, 0, 0.9 * FxConst.Ss((t - 2.32) / 0.08) * fade, false, false, null,
						FxInk.TfAbout(kc.Cx, kc.Cy, 1 + 0.08 * FxConst.BeatFx(t - 2.5)), null));
				list.AddRange(FxInk.InkPrims(kc.St, 0, uTip, pool, fade, null, FxConst.Ss(tau / 0.05) * (1 - FxConst.Ss((tau - kc.St.D) / 0.18))));
				return list; });
	}
}
