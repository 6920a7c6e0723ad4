namespace v2rayN.Desktop.Views.Cyviro;

// the kind two-handed heart: she rises from the bottom edge, both hands draw one half of the
// heart each (geo.kb), the filled heart pops and beats, and she sinks back.
public sealed class EdgeKB : EdgeVariant {
	const double T0 = 0.92; // both pens touch down
	public EdgeKB() : base("edge_kB", 3.55, 3.0, true, 2.2) { }
	public override IReadOnlyList<(double at, string kind)> Hapt { get; } = [(0.2, "grip"), (0.92, "touch"), (1.77, "tick"), (1.95, "click"), (2.2, "beat"), (2.42, "beat"), (3.1, "swish")];

	public override EdgeFrame Frame(double t, Lay3 l) {
		double W = l.W, H = l.H; GeoKB kb = l.KB;
		double tau = t - T0;
		// rise from below the edge, then sink after Te
		double rise = FxConst.Ch(0, t, FxConst.K(0.05, 1, 0.62, 9), FxConst.K(Te, 0, 0.86, 9));
		EdgeT gT = new(kb.Tr.X, kb.Tr.Y + (1 - rise) * 0.45 * H, 0, kb.Tr.S);

		FxPose o = new();
		var p = o.P;
		EdgeVariant.KindBase(o, t);
		double ty = FxPose.BodyTyOf(p);
		double uL = FxInk.UAtTime(kb.SL, tau), uR = FxInk.UAtTime(kb.SR, tau - 0.03);
		Sample tl = FxInk.PtAt(kb.SL, uL), tr = FxInk.PtAt(kb.SR, uR);
		// hands on the pens while they draw, then cup the chest
		double draw = FxConst.Ss((t - 0.7) / 0.2) * (1 - FxConst.Ss((t - 1.9) / 0.2));
		ArmIk aR = EdgeVariant.MixArm(EdgeVariant.Arm(14), EdgeVariant.ArmTo(gT, 1, tr.X, tr.Y, ty), draw);
		ArmIk aL = EdgeVariant.MixArm(EdgeVariant.Arm(14), EdgeVariant.ArmTo(gT, -1, tl.X, tl.Y, ty), draw);
		CupArms cup = CupArms.Make();
		double hold = FxConst.Ss((t - 1.95) / 0.2) * (1 - FxConst.Ss((t - 2.8) / 0.2));
		p.ArmR = FxConst.LerpD(aR.Deg, cup.R.Deg, hold); p.ElbowR = aR.Elbow * (1 - hold); p.ExtR = FxConst.LerpD(aR.Ext, cup.R.Ext, hold);
		p.ArmL = FxConst.LerpD(aL.Deg, cup.L.Deg, hold); p.ElbowL = aL.Elbow * (1 - hold); p.ExtL = FxConst.LerpD(aL.Ext, cup.L.Ext, hold);
		p.GripR = p.GripL = FxConst.Ch(0.35, t, FxConst.K(0.8, 0, 1, 14), FxConst.K(1.95, 0.9, 1, 10));
		// look between the two pens, then up at the finished heart
		double[] look = EdgeVariant.GazeTo(gT, (tl.X + tr.X) / 2, FxConst.LerpD((tl.Y + tr.Y) / 2, kb.Top, hold), W);
		p.Gx = look[0] * draw; p.Gy = look[1] * (draw + hold);
		p.Happy = FxConst.Ch(0.3, t, FxConst.K(1.95, 1, 1, 8));
		p.Cheeks = FxConst.Ch(0.2, t, FxConst.K(1.95, 1, 1, 6));
		p.Focus = 0.5 * draw;
		p.Neck = FxConst.Ch(0.45, t, FxConst.K(0.9, 0.3, 0.7, 8), FxConst.K(1.95, 0.6, 0.7, 8));
		p.HeartScale = 1 + 0.18 * FxConst.BeatFx(t - 2.2) + 0.18 * FxConst.BeatFx(t - 2.42);
		p.HGlow = FxConst.Ch(0.5, t, FxConst.K(1.95, 1, 1, 6));
		EdgeVariant.BlinkInto(o, FxConst.BlinksFx(t, (0.45, "normal"), (2.0, "slow")));

		return new EdgeFrame(gT, o, FxConst.Ch(0, t, FxConst.K(0, 1, 1, 11), FxConst.K(Te + 0.18, 0, 1, 7)), 0, null, null,
			(hs, pool) => {
				var list = new List<Prim>();
				double beat = 1 + 0.08 * FxConst.BeatFx(t - 2.2) + 0.08 * FxConst.BeatFx(t - 2.42);
				double fade = 1 - FxConst.Ss((t - 2.75) / 0.3);
				var tf = FxInk.TfAbout(kb.Cx, kb.Cy, beat, 0, -0.04 * H * FxConst.Ss((t - 2.6) / 0.4));
				if (t > 1.95)
					list.Add(new Prim(kb.FillP, null, true, null, 0, 0.92 * FxConst.Ss((t - 1.95) / 0.08) * fade, false, false, null, tf, null));
				double hot = FxConst.Ss(tau / 0.05) * (1 - FxConst.Ss((tau - kb.SL.D) / 0.18));
				list.AddRange(FxInk.InkPrims(kb.SL, 0, uL, pool, fade, tf, hot));
				list.AddRange(FxInk.InkPrims(kb.SR, 0, uR, pool, fade, tf, hot));
				return list; });
	}
}
