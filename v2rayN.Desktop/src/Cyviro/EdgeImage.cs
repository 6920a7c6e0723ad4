/*
 * Declares small geometry carriers. Route and StrokeT hold sampled paths as parallel arrays. Tf
 * holds translation, rotation, scale and centre. HeartAt maps local (u,v) coordinates into a
 * rotated and scaled frame. Sample holds one point with its normal, width and U value.
 */
using Avalonia;

namespace v2rayN.Desktop.Views.Cyviro;

public sealed record Route(double[] Xs, double[] Ys, double[] W, double[] T, int N, double Len, double SFl);

public sealed record Tf(double Tx = 0, double Ty = 0, double Rot = 0, double S = 1, double Cx = 0, double Cy = 0);

/// <summary>Heart mapping matrix (u,v basis): hx = X + W*(u*cos - v*sin), hy = Y + W*(u*sin + v*cos)</summary>
public sealed class HeartAt
{
    public readonly double X, Y, W, Rot;
    private readonly double _c, _s;
    /// <summary>
    /// rot is in degrees, and its cosine and sine are computed once here. For example, with rot =
    /// 90 and w = 2, MapX(1,0) ≈ x and MapY(1,0) = y + 2.
    /// </summary>
    public HeartAt(double x, double y, double w, double rot) { X = x; Y = y; W = w; Rot = rot; _c = System.Math.Cos(rot * System.Math.PI / 180d); _s = System.Math.Sin(rot * System.Math.PI / 180d); }
    public double MapX(double u, double v) => X + W * (u * _c - v * _s);
    public double MapY(double u, double v) => Y + W * (u * _s + v * _c);
}

/// <summary>Stroke geometry: polyline + cumulative length + normals at n samples.</summary>
public sealed class StrokeT
{
    public readonly System.Collections.Generic.List<double[]> Pts;
    public readonly double[] U, Tt, W, V, Nx, Ny;
    public readonly double Len;
    public readonly int N;
    public readonly double D;
    /// <summary>
    /// W0 is the only field the constructor leaves unset, and it stays writable.
    /// </summary>
    public double W0;
    public StrokeT(System.Collections.Generic.List<double[]> pts, double[] u, double[] tt, double[] w, double[] v,
        double[] nx, double[] ny, double len, int n, double d) { Pts = pts; U = u; Tt = tt; W = w; V = v; Nx = nx; Ny = ny; Len = len; N = n; D = d; }
}

public readonly record struct Sample(double X, double Y, double Nx, double Ny, double W, double U);
