using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro;

// the wall-edge variants. each variant owns its timeline: it grips the wall edge, eases in,
// plays its gesture and leaves again, re-reading the wall frame every call so any viewport
// shape is followed.
public abstract class EdgeVariant {
	public readonly string Id;
	public readonly double Dur, Te;   // length; end of the drive
	public readonly bool Kind;
	public readonly double Hero;
	protected const double Rad = Math.PI / 180;
	public abstract IReadOnlyList<(double at, string kind)> Hapt { get; }
	public abstract EdgeFrame Frame(double t, Lay3 l);
	protected EdgeVariant(string id, double dur, double te, bool kind, double hero) { Id = id; Dur = dur; Te = te; Kind = kind; Hero = hero; }

	// two-bone arm reaching to (x, y) in its own bone frame. when the target is out of
	// reach the arm goes straight and reports how far past the wrist it would have to go.
	// bend: +1 puts the elbow on one solution, -1 on the other.
	public static ArmIk IkArm(double sg, double x, double y, double ty, double bend = 1) {
		// Shoulder sits 13.6 px either side of x 32 at height 52 plus the body offset; multiplying
		// dx by sg mirrors the left arm into the right arm's frame.
		double sx = 32 + sg * 13.6, shy = 52 + ty;
		double dx = (x - sx) * sg, dy = y - shy;
		const double u1 = CyviroGeom.Upper, u2 = 5.4;
		double R = CyviroGeom.Hypot(dx, dy), ph = Math.Atan2(dx, dy);
		// With bones 5.6 and 5.4 the arm is straight from R 10.997 on; ext is 0 at R 11, then
		// grows to 2 at R about 28.3, e.g. R 19.64 gives ((19.64-5.6)/5.4-1)/1.6 = 1.
		if (R >= u1 + u2 - 1e-3)   // straight
			return new ArmIk(ph / Rad, 0, Math.Max(0, Math.Min(2, ((R - u1) / u2 - 1) / 1.6)));
		// Below about 1.2 the law-of-cosines term runs away and the angle flips wildly.
		R = Math.Max(R, 1.2);      // keep off the singular centre
		// Clamped to [-1, 1] so rounding never passes Acos a value outside its domain and yields
		// NaN.
		double al = Math.Acos(Math.Max(-1, Math.Min(1, (u1 * u1 + R * R - u2 * u2) / (2 * u1 * R))));
		double alE = ph + bend * al;
		double ex = u1 * Math.Sin(alE), ey = u1 * Math.Cos(alE);
		double psi = (Math.Atan2(dx - ex, dy - ey) - alE) / Rad;
		// Folds the elbow angle into [-180, 180), e.g. 200 becomes -160.
		psi = (psi + 540) % 360 - 180;
		return new ArmIk(alE / Rad, psi, 0);
	}
	// a static arm pose, bone coords
	protected static ArmIk Arm(double deg, double elbow = 0, double ext = 0) => new ArmIk(deg, elbow, ext);
	// the arm reaching to a point at scene px (px, py), solved by IkArm in the variant's frame
	protected static ArmIk ArmTo(EdgeT t, double sg, double px, double py, double ty, double bend = 1)
		=> IkArm(sg, t.S2gX(px, py), t.S2gY(px, py), ty, bend);
	// blend two solved arm poses.  kk=0 is a, kk=1 is b.
	protected static ArmIk MixArm(ArmIk a, ArmIk b, double kk) {
		return new ArmIk(FxConst.LerpD(a.Deg, b.Deg, kk), FxConst.LerpD(a.Elbow, b.Elbow, kk), FxConst.LerpD(a.Ext, b.Ext, kk));
	}
	// right hand reaching in to the wall
	protected static double GrabX(double t, double t0) => FxConst.Ch(-16, t, FxConst.K(t0, 6, 0.5, 20));
	// gaze toward scene px (px, py) from the head point (32, 26), clamped; returns [gx, gy]
	protected static double[] GazeTo(EdgeT t, double px, double py, double w) {
		// Head point (32, 26) in bone coords, mapped to scene px with the current wall frame.
		double hx = t.G2sX(32, 26), hy = t.G2sY(32, 26);
		// Gaze reaches full deflection at 0.3 of the width away, e.g. W 1000 gives 300 px; x
		// saturates at 4.5 and y at 4.
		return [Math.Max(-1, Math.Min(1, (px - hx) / (0.3 * w))) * 4.5,
				Math.Max(-1, Math.Min(1, (py - hy) / (0.3 * w))) * 4];
	}
	// the walk's hop and the two feet's raise, sampled from the same period
	protected readonly record struct Walk(double Hop, double Up0, double Up1);
	protected static Walk WalkAt(double t, double t0, double t1, double per = 0.17, double amp = 2.2) {
		// Outside the window both feet are down and there is no hop.
		if (t <= t0 || t >= t1) return default;
		// Ramps in over 0.06s and out over the last 0.08s, so the walk never starts or stops on a
		// jump.
		double s = FxConst.Ss((t - t0) / 0.06) * (1 - FxConst.Ss((t - t1 + 0.08) / 0.08)); // envelope
		// Hop follows |sin|, so it peaks twice per period while each foot lifts on one sign of sin
		// only.
		double th = Math.Sin(Math.PI * (t - t0) / per), hop = s * amp * Math.Abs(th);
		return new Walk(hop, s * 2 * Math.Max(0, th), s * 2 * Math.Max(0, -th));
	}
	// drop two walkers' hop/feetUp into the pose
	protected static void WalkPose(FxPose p, Walk a, Walk b) { p.P.Hop = a.Hop + b.Hop; p.P.FeetUp = [a.Up0 + b.Up0, a.Up1 + b.Up1]; }
	// walk-on along the wall: X is the position along the edge, Er the lean off the edge
	protected readonly record struct EdgeIn(double X, double Er);
	protected static EdgeIn EdgeInAt(double t, double s0, double t0, double tOut, double x1, double te,
		double zx = 0.62, double wx = 7.5, double er1 = 0, double erB = 16, double peek = 24,
		double wb = 9, double z0 = 0.84)
		=> new(FxConst.Ch(-15.5 * s0 * z0, t, FxConst.K(tOut, x1, zx, wx), FxConst.K(te + 0.05, -36 * s0, 0.86, wb)),
			FxConst.Ch(0, t, FxConst.K(t0 + 0.09, peek, 0.5, 11), FxConst.K(tOut, er1, 0.62, 8), FxConst.K(te, erB, 0.7, 9)));
	// a raised arm: tip at (dx, dy) px from the shoulder, wrist folded to follow the forearm
	protected readonly record struct Raised(ArmIk A, double Wrist);
	protected static Raised RaiseArm(EdgeT t, double sg, double ty, double dx = 6, double dy = -17) {
		double rx = t.G2sX(32 + sg * 13.6, 52 + ty), ry = t.G2sY(32 + sg * 13.6, 52 + ty);
		ArmIk A = ArmTo(t, sg, rx + sg * dx * t.S, ry + dy * t.S, ty);
		var g = CyviroGeom.ArmGeom(sg, A.Deg, A.Ext, ty, A.Elbow);
		// Angle of the forearm measured from straight up, after taking the lean Er into account,
		// then folded into [-180, 180).
		double a = Math.Atan2(g.DirY, g.DirX) / Rad - (-90 - t.Er); a = (a + 540) % 360 - 180;
		return new Raised(A, sg * a);
	}
	/// <summary>
	/// Gear advances 140 degrees per second.
	/// </summary>
	protected static void KindBase(FxPose p, double t) { p.P.T = t; p.P.Gear = 140 * t; p.P.Heart = 1; }
	protected static void AngryFace(FxPose p, double t, double t0) {
		p.Anger = FxConst.Ch(0.4, t, FxConst.K(t0, 1, 1, 12)); p.P.Squint = 0.3;
	}
	// set the face's blink values into a pose
	protected static void BlinkInto(FxPose p, CyviroGeom.BlinkNow b, double? up = null) {
		// An explicit up value replaces the blink's own upper lid; the other three always come
		// from b.
		p.P.Blink = up ?? b.Up; p.P.BlinkLow = b.Low; p.P.BlinkBrow = b.Brow; p.P.BlinkSq = b.Sq;
	}
}

public static class FxEdgeVariants {
	public const double KbZ = 1.25, KcZ = 1.1;
	/// <summary>
	/// All five variants exist once; Frame draws its state only from t and the layout.
	/// </summary>
	public static readonly IReadOnlyList<EdgeVariant> All = [new EdgeKA(), new EdgeKB(), new EdgeKC(), new EdgeAA(), new EdgeAB()];
}
