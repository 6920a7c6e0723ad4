/*
 * Maps pose coordinates to stage coordinates. Each axis scales by S and rotates by Er about the
 * pivot (32, FootY), then adds (X, Y). The S2g pair undoes this exactly. Example: Er 90, S 2, X
 * 100, Y 50 send (33, FootY) to (100, 52), and S2g maps that back to (33, FootY).
 */
using System;

namespace v2rayN.Desktop.Views.Cyviro;

/// <summary>
/// 编辑台投影：从"姿势坐标"到"舞台坐标"的二维变换。
/// 以姿势坐标 (32, 79.5) 为中心，先等比缩放再旋转；逆变换用于把舞台坐标反推回姿势坐标。
/// </summary>
public sealed class EdgeT
{
    private const double Rad = Math.PI / 180.0;

    public readonly double X;
    public readonly double Y;
    public readonly double Er;  // 旋转（度）
    public readonly double S;   // 缩放

    private readonly double _c;   // cos(Er)
    private readonly double _sn;  // sin(Er)

    public EdgeT(double x, double y, double er, double s)
    {
        X = x;
        Y = y;
        Er = er;
        S = s;
        // cos and sin are cached once, since the four mappings run for many points per frame.
        _c = Math.Cos(er * Rad);
        _sn = Math.Sin(er * Rad);
    }

    public double G2sX(double gx, double gy)
    {
        var lx = (gx - 32d) * S;
        var ly = (gy - CyviroGeom.FootY) * S;
        return X + (lx * _c) - (ly * _sn);
    }

    public double G2sY(double gx, double gy)
    {
        var lx = (gx - 32d) * S;
        var ly = (gy - CyviroGeom.FootY) * S;
        return Y + (lx * _sn) + (ly * _c);
    }

    public double S2gX(double px, double py)
    {
        // Dividing by S means the inverse needs S to be nonzero.
        var qx = (px - X) / S;
        var qy = (py - Y) / S;
        return 32d + (qx * _c) + (qy * _sn);
    }

    public double S2gY(double px, double py)
    {
        var qx = (px - X) / S;
        var qy = (py - Y) / S;
        return CyviroGeom.FootY - (qx * _sn) + (qy * _c);
    }
}
