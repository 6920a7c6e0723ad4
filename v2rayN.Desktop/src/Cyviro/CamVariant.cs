/*
 * Base for the drop-scene variants. It holds each variant's id, drop parameters and timing, the
 * registry of all five variants, and shared helpers. The helpers convert between gel and screen
 * coordinates and turn a pen target into an arm angle and extension. Subclasses supply Hapt and
 * Frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.Views.Cyviro;

// Варианты drop-сцены: у каждого свои параметры капли, хаптика и поза камеры.
public abstract class CamVariant
{
    /// <summary>
    /// Built once at static initialization, in this order.
    /// </summary>
    public static readonly IReadOnlyList<CamVariant> All = new CamVariant[] { new CamK1(), new CamK2(), new CamK3(), new CamA1(), new CamA2() };

    public readonly string Id;
    public readonly DropP P;
    public readonly bool Kind;
    public readonly double Hero;

    protected CamVariant(string id, DropP p, bool kind, double hero)
    {
        Id = id;
        P = p;
        Kind = kind;
        Hero = hero;
    }

    public double Te => P.Te;
    public double Dur => P.Te + 0.74;
    public const double TipOff = 5;

    public abstract IReadOnlyList<(double T, string Kind)> Hapt { get; }
    public abstract CamFrame Frame(double t, Lay2 l);

    public virtual Blob BlobOf(double t, Lay2 l)
    {
        return FxBlob.BlobAt(t, l, P);
    }

    public virtual double TorsoAlpha(double t)
    {
        return FxConst.Ss((t - P.TF - P.Tf - 0.07) / 0.07);
    }

    // Отображения: гелевые (туча) ↔ полноэкранные (Lay2). Один масштаб, общий центр.
    public static double G2sX(Lay2 l, double ex, double ez, double x)
    {
        // Gel x = 32 and y = FootY land on (Ax + ex, Ay + ey); both axes use the single factor
        // S0·ez.
        return l.Ax + ex + ((x - 32.0) * l.S0 * ez);
    }

    public static double G2sY(Lay2 l, double ey, double ez, double y)
    {
        return l.Ay + ey + ((y - CyviroGeom.FootY) * l.S0 * ez);
    }

    public static double S2gX(Lay2 l, double ex, double ez, double x)
    {
        // Exact inverse of G2sX, so S2gX(G2sX(x)) returns x; S0·ez must be nonzero.
        return 32.0 + ((x - l.Ax - ex) / (l.S0 * ez));
    }

    public static double S2gY(Lay2 l, double ey, double ez, double y)
    {
        return CyviroGeom.FootY + ((y - l.Ay - ey) / (l.S0 * ez));
    }

    // Лицо состояний сердечка — общее для вариантов.
    protected static void KindFace(FxPose p, double t, Emerge e)
    {
        // Variants that set Happy or Cheeks themselves must do so after this call, as CamK1 and
        // CamK2 do.
        p.P.Surprise = FxConst.Ch(0, t, FxConst.K(e.Wake, 0.5, 1, 16), FxConst.K(e.Wake + 0.2, 0, 1, 10));
        p.P.Happy = FxConst.Ch(0, t, FxConst.K(e.Wake + 0.12, 0.7, 1, 9));
        p.P.Cheeks = FxConst.Ch(0, t, FxConst.K(0.9, 1, 1, 6));
    }

    protected static void Blink(FxPose p, double t, Emerge e, params (double At, string Kd)[] list)
    {
        CyviroGeom.BlinkNow bl = FxConst.BlinksFx(t, list);
        p.P.Blink = Math.Max(FxBlob.EyesOpen(t, e.Wake), bl.Up);
        p.P.BlinkLow = bl.Low;
        p.P.BlinkBrow = bl.Brow;
        p.P.BlinkSq = bl.Sq;
    }

    // d=0 в +y, d=90 в +x. Кисть D=5.4 на (32+sg·13.6, 52+Ty), предплечье
    // 5.6 px, конец 5 px острия.
    public sealed record ArmDegExt(double Deg, double Ext);

    public static ArmDegExt PenArm(double sg, double gx, double gy, double ty)
    {
        double shX = 32.0 + (sg * 13.600000000000001);
        double shY = 52.0 + ty;
        // The shoulder is at x = 45.6 for sg = 1 and 18.4 for sg = −1; multiplying by sg mirrors
        // the left arm onto the same angle convention.
        double dx = (gx - shX) * sg;
        double dy = gy - shY;
        double dist = CyviroGeom.Hypot(dx, dy);
        double ext = Math.Max(5.4, dist - 5 - CyviroGeom.Upper);
        // Negative angles wrap into 0–360.
        double deg = Math.Atan2(dx, dy) * 180.0 / Math.PI;
        if (deg < 0)
            deg += 360.0;

        // Normalized extension: ext = 5.4 gives 0, and ext = 14.04 gives (2.6 − 1)/1.6 = 1.
        return new ArmDegExt(deg, ((ext / 5.4) - 1) / 1.6);
    }

    public static ArmDegExt LerpArm(ArmDegExt a, ArmDegExt b, double kk)
    {
        return new ArmDegExt(FxConst.LerpD(a.Deg, b.Deg, kk), FxConst.LerpD(a.Ext, b.Ext, kk));
    }
}
