/*
 * Builds a closed outline for a rectangle whose corners blend smoothly into the edges instead of
 * meeting a plain circular arc. CornerOf turns a radius into curve lengths, fitted to a space
 * budget, and Path uses them at all four corners. Path traces clockwise from the top edge, drawing
 * a cubic, an arc and a cubic at each corner, joined by straight lines. A private Tracer tracks
 * the current point so cubics can be given as offsets, and records into a PathRec that is closed
 * and turned into a Geometry.
 */
using Avalonia.Media;
using System;

namespace v2rayN.Desktop.Views.Cyviro;

public static class Squircle
{
	public sealed record Corner(double A, double B, double C, double D, double P, double ArcLen, double R, double Sweep, double Alpha);

	public const double Smoothing = 0.6;

	private const double Deg = Math.PI / 180;

	/// <summary>
	/// Height 80 gives min(40, 20 + 40 × 0.25) = 30, while height 30 is capped at half its height,
	/// 15.
	/// </summary>
	public static double IslR(double h) => Math.Min(h / 2, 20 + Math.Max(0, h - 40) * 0.25);

	/// <summary>
	/// For r = 10 and the default smoothing: p = 16, sweep = 36°, arcLen ≈ 4.37, c ≈ 2.14, d ≈
	/// 1.09, b ≈ 2.80, a ≈ 5.60.
	/// </summary>
	public static Corner CornerOf(double r, double budget, double xi = Smoothing)
	{
		double p = (1 + xi) * r;
		double sweep = 90 * (1 - xi);
		double arcLen = Math.Sin(sweep / 2 * Deg) * r * Math.Sqrt(2);
		double alpha = (90 - sweep) / 2;
		double l = r * Math.Tan(alpha / 2 * Deg);
		double beta = 45 * xi;
		double c = l * Math.Cos(beta * Deg);
		double d = c * Math.Tan(beta * Deg);
		double b = (p - arcLen - c - d) / 3;
		double a = 2 * b;
		// In a 20×20 box, budget is 10 and p = 16, so the room left is ≈ 2.40, b becomes 2.00, a
		// becomes 0.40 and p becomes 10.
		if (p > budget)
		{
			double p1ToP3Max = budget - d - arcLen - c;
			double minA = p1ToP3Max / 6;
			double maxB = p1ToP3Max - minA;
			b = Math.Min(b, maxB);
			a = p1ToP3Max - b;
			p = Math.Min(p, budget);
		}
		return new(A:a, B:b, C:c, D:d, P:p, ArcLen:arcLen, R:r, Sweep:sweep, Alpha:alpha);
	}

	/// <summary>Build a rounded-superellipse path (closed).</summary>
	public static Geometry Path(double x, double y, double w, double h, double r0)
	{
		var pr = new PathRec();
		var t = new Tracer(pr);
		double r = Math.Max(0, Math.Min(r0, Math.Min(h, w) / 2));
		// Below half a unit, the corners are dropped and a plain rectangle is drawn.
		if (r < 0.5) { t.Move(x, y); t.Line(x + w, y); t.Line(x + w, y + h); t.Line(x, y + h); pr.Close(); return pr.ToGeometry(); }
		var c = CornerOf(r, Math.Min(w, h) / 2);
		double A = c.A, B = c.B, C = c.C, D = c.D, p = c.P;
		double sp = A + B + C; double sw = c.Sweep; double al = c.Alpha;
		t.Move(x + w - p, y);
		t.RCubic(A, 0, A + B, 0, sp, D);
		// Angles grow clockwise on screen because y increases downward, so 270 points straight up
		// from the centre.
		t.Arc(x + w - r, y + r, r, 270 + al, sw);
		t.RCubic(D, C, D, B + C, D, sp);
		t.Line(x + w, y + h - p);
		t.RCubic(0, A, 0, A + B, -D, sp);
		t.Arc(x + w - r, y + h - r, r, 0 + al, sw);
		t.RCubic(-C, D, -(B + C), D, -sp, D);
		t.Line(x + p, y + h);
		t.RCubic(-A, 0, -(A + B), 0, -sp, -D);
		t.Arc(x + r, y + h - r, r, 90 + al, sw);
		t.RCubic(-D, -C, -D, -(B + C), -D, -sp);
		t.Line(x, y + p);
		t.RCubic(0, -A, 0, -(A + B), D, -sp);
		t.Arc(x + r, y + r, r, 180 + al, sw);
		t.RCubic(C, -D, B + C, -D, sp, -D);
		pr.Close();
		return pr.ToGeometry();
	}

	private sealed class Tracer
	{
		private readonly PathRec _p;
		private double _x;
		private double _y;

		public Tracer(PathRec p)
		{
			this._p = p;
		}

		public void Move(double x, double y)
		{
			this._p.MoveTo(x, y);
			_x = x;
			_y = y;
		}

		public void Line(double x, double y)
		{
			this._p.LineTo(x, y);
			_x = x;
			_y = y;
		}

		public void RCubic(double x1, double y1, double x2, double y2, double x3, double y3)
		{
			this._p.CubicTo(_x + x1, _y + y1, _x + x2, _y + y2, _x + x3, _y + y3);
			_x += x3;
			_y += y3;
		}

		public void Arc(double cx, double cy, double r, double startDeg, double sweepDeg)
		{
			double a0 = startDeg * Math.PI / 180;
			double a1 = (startDeg + sweepDeg) * Math.PI / 180;
			// The line closes any gap between the previous cubic's end and the arc's start.
			Line(cx + r * Math.Cos(a0), cy + r * Math.Sin(a0));
			double ex = cx + r * Math.Cos(a1);
			double ey = cy + r * Math.Sin(a1);
			this._p.ArcCwTo(ex, ey, r);
			_x = ex;
			_y = ey;
		}
	}
}

public sealed record WRipple(double X, double Y, double W, double O);

public sealed record WWin(double X, double Y, double W, double H, int Bucket);

public sealed record WStar(double X, double Y, double R, double O, bool Twinkle, double Ph);

public sealed record WFlake(double X, double Y, double O);
