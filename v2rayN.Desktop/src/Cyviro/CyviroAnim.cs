/*
 * Provides easing, rounding and spring helpers for animation. `ColorSpring` parses a hex colour
 * into three per-channel `Spring` objects. `Set` moves their targets, `Step` advances them, and
 * `Color` reads their current positions as bytes. `Bouncy` is a standalone damped spring that
 * updates velocity before position.
 */
namespace v2rayN.Desktop.Views.Cyviro;

public static class CyviroAnim
{
    public static double EaseIO(double u0)
    {
        double t = CyviroMath.Clamp(u0, 0d, 1d);

        // Smoothstep 3t²−2t³ has zero slope at both ends; t=0.25 gives 0.15625.
        return t * t * (3d - 2d * t);
    }

    public static double Round(double x)
    {
        // Halves always round up, so 2.5 gives 3, unlike Math.Round's default of 2.
        return Math.Floor(x + 0.5);
    }

    public static int RoundInt(double x)
    {
        return (int)Math.Floor(x + 0.5);
    }

    public static double F1(double n)
    {
        return Round(n * 10d) / 10d;
    }

    public static double F2(double n)
    {
        return Round(n * 100d) / 100d;
    }

    public static double Sign(double x)
    {
        return x > 0d ? 1d : x < 0d ? -1d : 0d;
    }

    public static void Snap(this Spring s, double x0)
    {
        s.X = x0;
        s.T = x0;
        s.V = 0d;
    }

    public readonly record struct Hop(double Up, double Crouch)
    {
        public static readonly Hop None = new(0d, 0d);
    }

    public static Hop HopCurve(double el)
    {
        double rise;
        double land;

        // Phases: 0–0.2 crouches in, 0.2–0.52 is airborne with Up peaking at 3.6 when el is 0.36,
        // and 0.52–0.7 is a landing squash peaking at 0.6; outside that range there is no hop.
        if (el < 0d || el > 0.7d)
        {
            return Hop.None;
        }

        if (el < 0.2d)
        {
            return new Hop(0d, CyviroMath.Smooth(0d, 0.2d, el));
        }

        if (el < 0.52d)
        {
            rise = (el - 0.2d) / 0.32d;
            return new Hop(3.6d * Math.Sin(Math.PI * rise), 1d - CyviroMath.Smooth(0d, 0.35d, rise));
        }

        land = (el - 0.52d) / 0.18d;
        return new Hop(0d, 0.6d * Math.Sin(Math.PI * land));
    }

    public static double NearDeg(double deg, double cur)
    {
        // Returns the turn-equivalent of deg nearest cur, so tweens take the short way; deg 10
        // with cur 350 gives 370.
        return deg + 360d * Round((cur - deg) / 360d);
    }

    public static CyviroGeom.BlinkNow BlinkOne(double tau, CyviroGeom.BlinkKind k, bool lidSnap)
    {
        if (!lidSnap)
        {
            return CyviroGeom.BlinkOne(tau, k);
        }

        // With lidSnap the lid sits at full Depth for the whole close, hold and open window
        // instead of easing.
        return new CyviroGeom.BlinkNow(
            tau >= 0d && tau < k.Close + k.Hold + k.Open ? k.Depth : 0d,
            0d,
            0d,
            0d
        );
    }
}

/// <summary>Second-order damped spring.</summary>
public sealed class Bouncy
{
    public double X, V, T, W, Z;

    public Bouncy(double x0, double w, double z)
    {
        X = x0;
        T = x0;
        W = w;
        Z = z;
    }

    public void Step(double dt)
    {
        // Acceleration is −W²(X−T) − 2ZWV, where W is stiffness and Z is the damping ratio.
        double acc = -W * W * (X - T) - 2d * Z * W * V;
        V += acc * dt;
        X += V * dt;
    }

    public void Snap(double x0)
    {
        X = x0;
        T = x0;
        V = 0d;
    }
}

public sealed class ColorSpring
{
    readonly Spring[] _c;

    public ColorSpring(string hex, double w)
    {
        int[] rgb = Rgb(hex);

        _c = [new(rgb[0], w), new(rgb[1], w), new(rgb[2], w)];
    }

    public void Set(string hex)
    {
        int[] rgb = Rgb(hex);

        for (int i = 0; i < 3; i++)
        {
            _c[i].T = rgb[i];
        }
    }

    public void Step(double dt)
    {
        foreach (Spring c in _c)
        {
            c.Step(dt);
        }
    }

    static byte Ch(double v)
    {
        // Overshoot can leave 0–255, so clamp before the byte cast.
        return (byte)CyviroAnim.RoundInt(CyviroMath.Clamp(v, 0d, 255d));
    }

    public Avalonia.Media.Color Color => Avalonia.Media.Color.FromRgb(Ch(_c[0].X), Ch(_c[1].X), Ch(_c[2].X));

    static int[] Rgb(string hex)
    {
        // An optional '#' is stripped, so "#FF8000" gives 255,128,0; non-hex text makes Convert
        // throw.
        int n = Convert.ToInt32(hex.TrimStart('#'), 16);

        return [(n >> 16) & 0xff, (n >> 8) & 0xff, n & 0xff];
    }
}
