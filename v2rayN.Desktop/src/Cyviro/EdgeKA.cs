using Avalonia;
using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro;

// the kind up-and-over: walk-on along the wall, reach, the ridge stroke, then the heart
// beat and the droplet falling off the stroke's end.
public sealed class EdgeKA : EdgeVariant {
	const double T0 = 0.88; // start of the ridge ink
	public EdgeKA() : base("edge_kA", 3.75, 3.20, true, 2.42) { }
	public override IReadOnlyList<(double at, string kind)> Hapt { get; } = [(0.13, "grip"), (0.88, "touch"), (1.51, "tick"), (2.08, "flick"), (2.32, "beat"), (2.86, "rise"), (3.30, "swish")];

	public override EdgeFrame Frame(double t, Lay3 l) {
		double W = l.W, H = l.H, S0 = l.S0; GeoKA ka = l.KA; StrokeT st = ka.St;
		// Negative before 0.88s, so ink lookups ahead of the stroke must tolerate negative time.
		double tau = t - T0;   // ridge-ink time: 0 at the stroke start

		// scale settle and the walk-on along the wall
		double sf = FxConst.Ch(0.84, t, FxConst.K(0.36, 0.95, 0.7, 7), FxConst.K(Te, 0.84, 1, 8));
		// Walk-on runs from 0.03 to 0.36 up to 0.10 of the width; the walk-off starts at Te.
		EdgeVariant.EdgeIn wa = EdgeVariant.EdgeInAt(t, S0, 0.03, 0.36, 0.10 * W, Te, 0.62, 7.5, 7, 18, 24, 9, 0.84);
		// Feet rest at 0.92 of the height; scale is S0 times the settle factor.
		EdgeT gT = new(wa.X, 0.92 * H, wa.Er, S0 * sf);

		FxPose o = new();
		var p = o.P;
		EdgeVariant.KindBase(o, t);
		// walk in, and walk off after Te
		EdgeVariant.WalkPose(o,
			EdgeVariant.WalkAt(t, 0.38, 0.72),
			EdgeVariant.WalkAt(t, Te + 0.02, Te + 0.40));
		p.Crouch = 0.4 * FxConst.Kick(t - 0.36, 14, 0.45);
		double ty = FxPose.BodyTyOf(p);
		double uTip = FxInk.UAtTime(st, tau);
		Sample tip = FxInk.PtAt(st, uTip), tail = FxInk.PtAt(st, FxInk.UAtTime(st, tau + 0.07));   // 0.07s of ink ahead of the tip
		// Right shoulder in scene px, the origin of the 15.5-unit aim toward the ink.
		double shX = gT.G2sX(32 + 13.6, 52 + ty), shY = gT.G2sY(32 + 13.6, 52 + ty);
		// Guards the unit vector against division by zero when the tail sits on the shoulder.
		double bd = CyviroGeom.Hypot(tail.X - shX, tail.Y - shY); if (bd == 0) bd = 1;
		ArmIk sol = EdgeVariant.ArmTo(gT, 1, EdgeVariant.GrabX(t, 0.03), 0.92 * H - 33 * S0, ty);   // reach 33 up the wall
		// From 0.6s over 0.2s the grip reach blends into pointing 15.5 scaled units along the
		// shoulder-to-tail line.
		sol = EdgeVariant.MixArm(sol, EdgeVariant.ArmTo(gT, 1, shX + (tail.X - shX) / bd * 15.5 * gT.S, shY + (tail.Y - shY) / bd * 15.5 * gT.S, ty), FxConst.Ss((t - 0.6) / 0.2));
		sol = EdgeVariant.MixArm(sol, EdgeVariant.Arm(40, -10), FxConst.Ss((t - 2.10) / 0.25));   // hand rises through the hold
		// wave on the way out
		var wv = t > 2.86 ? WaveFx.Of(t - 2.86, 40, 0.95) : null;
		// Wave weight is 0 before 2.86s, so the solved arm has full control until then.
		double wk = wv?.K ?? 0;
		double eyeF = FxConst.Ss((t - 0.70) / 0.15) * (1 - FxConst.Ss((t - 2.05) / 0.20));  // gaze weight
		double[] look = EdgeVariant.GazeTo(gT, tip.X, tip.Y, W);
		var blink = FxConst.BlinksFx(t, (0.5, "normal"), (2.16, "slow"));
		// Ext fades with the wave, so a straightened reach doesn't stretch the waving arm.
		p.ArmR = FxConst.LerpD(sol.Deg, wv?.Deg ?? 0, wk); p.ElbowR = FxConst.LerpD(sol.Elbow, wv?.Elbow ?? 0, wk); p.ExtR = sol.Ext * (1 - wk);
		p.WristR = wv?.Wrist ?? 0;
		p.GripR = FxConst.Ch(1, t, FxConst.K(0.10, 0.12, 0.6, 22), FxConst.K(0.60, 0.75, 1, 14), FxConst.K(2.10, 0.35, 1, 10));
		p.Surprise = FxConst.Ch(0.55, t, FxConst.K(0.45, 0, 1, 8));
		p.Curious = FxConst.Ch(0, t, FxConst.K(0.12, 0.6, 1, 9), FxConst.K(0.50, 0, 1, 7));
		p.Focus = FxConst.Ch(0, t, FxConst.K(0.80, 0.4, 1, 8), FxConst.K(2.08, 0, 1, 8));
		p.Happy = FxConst.Ch(0.35, t, FxConst.K(0.50, 0.5, 1, 8), FxConst.K(2.10, 1, 1, 8));
		p.Laugh = FxConst.Ch(0, t, FxConst.K(2.30, 0.5, 1, 10), FxConst.K(2.75, 0, 1, 10));
		p.Cheeks = FxConst.Ch(0.3, t, FxConst.K(2.10, 1, 1, 6));
		p.Gx = look[0] * eyeF; p.Gy = look[1] * eyeF;
		p.Tilt = FxConst.Ch(0, t, FxConst.K(0.12, 9, 0.6, 9), FxConst.K(0.50, 0, 1, 7));
		p.Neck = FxConst.Ch(0.45, t, FxConst.K(0.80, 0.62, 0.6, 8), FxConst.K(2.10, 0.45, 0.8, 8));
		EdgeVariant.BlinkInto(o, blink);
		p.HeartScale = 1 + 0.18 * FxConst.BeatFx(t - 2.32);
		p.HGlow = FxConst.Ch(0.5, t, FxConst.K(2.10, 1, 1, 6));
		// The frame's envelope fades out 0.18s after the drive ends.
		return new EdgeFrame(
			gT, o, FxConst.Ch(0, t, FxConst.K(0, 1, 1, 11), FxConst.K(Te + 0.18, 0, 1, 7)),
			0, null, null,
			(hs, pool) => {
				var list = new List<Prim>();
				// yf ramps linearly from 0 to 1 over 2.86 to 3.26s; squaring it makes growth and
				// drop start gently.
				double yf = FxConst.C01((t - 2.86) / 0.40);
				double fall = 1 - FxConst.Ss((t - 2.96) / 0.30);
				double beat = 1 + 0.07 * FxConst.BeatFx(t - 2.32);   // beat pulse
				double hss = 1 + 1.1 * yf * yf;   // growth on the way out
				double hdy = 0.05 * H * yf * yf;  // drop on the way out
				// the filled shape, popping in from 2.08
				if (t > 2.08) {
					PathRec fp = ka.FillP;
					double fillA = 0.92 * FxConst.Ss((t - 2.08) / 0.07) * fall;
					// Fill pops in at a quarter of its size and settles toward full through a step
					// response.
					double dropGain = 0.25 + 0.75 * FxConst.StepResp(t - 2.08, 0.55, 13);
					list.Add(new Prim(fp, null, true, null, 0, fillA, false, false, null, FxInk.TfAbout(ka.Cx, ka.Cy, dropGain * beat * hss, 0, hdy), null));
				}
				list.AddRange(FxInk.InkPrims(st, 0, uTip, pool, fall, FxInk.TfAbout(ka.Cx, ka.Cy, beat * hss, 0, hdy), FxConst.Ss(tau / 0.05) * (1 - FxConst.Ss((tau - st.D) / 0.18)),
					0.12, 0.97 - 0.12 * FxConst.Ss((t - 2.10) / 0.30)));
				// a faint line from the hand's tip to the ink while she draws
				double lineA = FxConst.Ss((t - 0.78) / 0.08) * (1 - FxConst.Ss((t - 2.04) / 0.08));
				// Below 0.01 alpha the two strokes aren't built, sparing pool paths.
				if (lineA > 0.01) {
					// Before the ink starts the line aims at the stroke's start point, not a
					// sampled tip.
					Sample eHat = tau < 0 ? FxInk.PtAt(st, 0) : tip;
					double we = FxConst.Ss((t - 0.78) / 0.10);
					double ex = FxConst.LerpD(hs.RTipX, eHat.X, we), ey = FxConst.LerpD(hs.RTipY, eHat.Y, we);
					// The pool path is shared by the halo and body prims drawn over it.
					PathRec line = pool.Take(); line.MoveTo(hs.RTipX, hs.RTipY); line.LineTo(ex, ey);
					list.Add(new Prim(line, null, false, FxInk.Halo, 3.4, 0.08 * lineA, true, false, null));
					list.Add(new Prim(line, null, false, FxInk.BodyC, 0.9, 0.50 * lineA, true, false, null));
				}
				// the droplet at the stroke's end, drawn last, from 0.02s before the stroke parks
				Sample d = FxInk.PtAt(st, 1);
				// Droplet clock is 0 at 0.02s before the stroke finishes, i.e. tau equals D minus
				// 0.02.
				list.AddRange(FxInk.DropletPrims(d.X, d.Y, Math.Atan2(-d.Nx, d.Ny), tau - st.D + 0.02, W, st.W0, pool));
				return list; });
	}
}
