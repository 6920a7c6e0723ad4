/*
 * Pure geometry and timing math for a character figure, in SVG units with +X right and +Y down,
 * with no mutable state. The figure's parts are computed here: arm forward and inverse solutions,
 * body vertical offset, head and neck placement, brow pose, eyelid curve points, blink curves and
 * wave-arm angles. The vertical offset from BodyTy is meant to be passed as `ty` to ArmGeom,
 * ArmSolve and HeadGeom. A blink is computed by picking a BlinkKind with BlinkKindOf and sampling
 * it with BlinkOne, and BlinkLen and BlinkTotal give how long it lasts.
 */
namespace v2rayN.Desktop.Views.Cyviro;

/// <summary>
/// Cyviro 几何（移植自 cyviro-character-preview.html）。
/// 本类只含纯数学：单位 1 = SVG 坐标单位，+X 向右、+Y 向下。
/// 由 CyviroFigure 读取；不触碰任何 Avalonia 控件，因此
/// 这整份文件无 GUI 依赖、可 100% 单测。
///
/// 逐位移植纪律：每个公式的形式（括号、运算顺序）一个字符都不改。浮点加乘不满足
/// 结合律，「看着等价的改写」会改变结果。
/// </summary>
public static class CyviroGeom
{
    // ── 心形 ──
    public const double HeartCx = 32;
    public const double HeartCy = 55.2;
    public const double HeartK = 0.6;

    // ── 肩部 ──
    public const double ShoulderX = 45.6;
    public const double ShoulderY = 52;

    // ── 手臂 ──
    public const double ArmL = 11;
    public const double Upper = 5.6;
    public const double FootY = 79.5;

    // ── 领口 / 视线 / 眼 / 眉 ──
    public const double CollarY = 45.6;
    public const double GazeMaxX = 2.6;
    public const double GazeMaxY = 2;
    public const double EyeX = 8.6;
    public const double BrowY = -8.5;

    /// <summary>臂走 <see cref="Upper"/> → 肘 → 手，手掌再延伸 <c>hl=5.4·(1+1.6ext)</c>。
    /// 返回 Sx,Sy / Ex,Ey / Hx,Hy / L / Dir（肘处前臂方向）。<see cref="Upper"/> 即
    /// 遗物 <c>up = ArmL − hl₀</c>。</summary>
    public sealed record Arm(double Sx, double Sy, double Ex, double Ey,
        double Hx, double Hy, double L, double DirX, double DirY);

    /// <summary>sg = 去向（−1 左 +1 右）；deg = 指向；elbow = 弯角；ty = 身体竖移</summary>
    public static Arm ArmGeom(double sg, double deg, double ext, double ty, double elbow)
    {
        // Angle 0 points straight down, because sin drives x and cos drives y, and the forearm
        // angle adds `elbow` to the upper-arm angle, so the bend is relative to the upper arm.
        double t = deg * System.Math.PI / 180, t2 = (deg + elbow) * System.Math.PI / 180;
        // Negative ext is clamped to 0, so hl is at least 5.4 and never zero; ext = 1 gives
        // 5.4·2.6 = 14.04, and values above 1 are not capped.
        double hl = 5.4 * (1 + 1.6 * System.Math.Max(0, ext));
        // The shoulder is mirrored about HeartCx: sg = +1 gives Sx = 45.6, and sg = −1 gives 18.4.
        var Sx = HeartCx + sg * (ShoulderX - HeartCx); var Sy = ShoulderY + ty;
        var Ex = Sx + sg * System.Math.Sin(t) * Upper; var Ey = Sy + System.Math.Cos(t) * Upper;
        var Hx = Ex + sg * System.Math.Sin(t2) * hl; var Hy = Ey + System.Math.Cos(t2) * hl;
        // Dir divides by hl, which is at least 5.4, so it is the unit forearm vector; L is the
        // full reach Upper + hl.
        return new Arm(Sx, Sy, Ex, Ey, Hx, Hy, Upper + hl, (Hx - Ex) / hl, (Hy - Ey) / hl);
    }

    /// <summary>ArmSolve：由目标点反求指向角与伸展量（ext 限在 [0, 1]）。</summary>
    public sealed record Solve(double Deg, double Ext);

    public static Solve ArmSolve(double sg, double x, double y, double ty)
    {
        double Sx = HeartCx + sg * (ShoulderX - HeartCx), Sy = ShoulderY + ty;
        // Multiplying by sg undoes the mirroring, so both sides solve in the same frame as
        // ArmGeom.
        double dx = (x - Sx) * sg, dy = y - Sy;
        double d = Hypot(dx, dy);
        // Atan2(dx, dy) uses the same convention as ArmGeom, where 0° points down.
        double deg = System.Math.Atan2(dx, dy) * 180 / System.Math.PI;
        // This inverts the hl formula with a straight arm, treating the shoulder-to-target
        // distance as Upper + hl: d = 11 gives 0, and d = 19.64 gives 1. Farther targets clamp to
        // 1, so the hand falls short.
        double ext = System.Math.Max(0, System.Math.Min(1d, ((d - Upper) / 5.4 - 1) / 1.6));
        return new Solve(deg, ext);
    }

    public static double Hypot(double a, double b) => System.Math.Sqrt(a * a + b * b);

    private static double C01(double x) => System.Math.Max(0, System.Math.Min(1d, x));

    // ── 身体竖移 ── tyOf
    public static double BodyTy(double feet, double lift, double hop, double crouch, double bob)
        => (1 - C01(feet)) * 4 - C01(lift) * 3 - hop + crouch * 2.2 - bob;

    // ── 头 ── headGeom / neckLen
    public sealed record Head(double Ty, double X, double Y, double Top, double Neck,
        double JointX, double JointY);

    /// <summary>hide 把脖长缩到 15%；surprise 额外拉长 0.18。</summary>
    public static Head HeadGeom(double ty, double neck0, double hide, double surprise, double turn,
        double shift, double gx, double gy, double lagX, double lagY, double proud)
    {
        // ah scales the neck: neck0 = 1 and hide = 1 give 0.15, and surprise adds up to 0.18
        // regardless of hide, so ah lies in [0, 1.18].
        double ah = C01(neck0) * (1 - 0.85 * C01(hide)) + 0.18 * C01(surprise);
        double hx = HeartCx + turn * 4.4 + gx * 0.5 + shift * 0.9 + lagX;
        // A larger ah lifts the head by ArmL·ah. With ty = 0, ah = 1 and no other inputs, hy =
        // 45.6 − 20 = 25.6 and top = 19.2.
        double hy = CollarY + ty - (9 + ArmL * ah) + gy * 0.3 + lagY - 1.2 * C01(proud);
        double top = hy - 6.4;
        // The neck joint sits 45% of the way from HeartCx toward the head's x, plus its own
        // smaller turn and shift terms.
        double jx = HeartCx + (hx - HeartCx) * 0.45 + turn * 1.2 + shift * 0.4;
        double jy = CollarY + ty - (4 + 6 * ah) + lagY * 0.4;
        // The Neck field carries the factor ah, not a length.
        return new Head(ty, hx, hy, top, ah, jx, jy);
    }

    // ── 眉 ── browOf
    public sealed record Brow(double Y, double A, double Arch);

    /// <summary>返回 (Y=垂直偏移, A=旋转角°, Arch=弧度比例)。
    /// turn/shift/通用歪头的分量由调用方在 CyviroFigure 里加；本方法不含。</summary>
    public static Brow BrowOf(double sg, double happy, double laugh, double sad, double worry, double surprise,
        double focus, double aha, double shy, double proud, double curious, double flirt, double calm, double squint,
        double flirtB)
    {
        // Negative Y raises the brow; each expression weight adds linearly and is not clamped.
        double y0 = -1 * happy - .7 * laugh + .7 * sad - 1.5 * worry - 2.6 * surprise + .9 * focus - 2.3 * aha
                  - .7 * shy + .3 * proud + .25 * calm + .5 * squint;
        double a0 = -5 * happy - 3 * laugh + 15 * sad + 13 * worry - 11 * focus + 2 * aha + 10 * shy - 6 * proud
                  + 2 * calm - 4 * squint;
        // Curious moves the brows in opposite directions: the sg = +1 brow rises 1.7 per unit and
        // the other drops.
        double y1 = y0 + -sg * curious * 1.7; a0 += -sg * curious * 7;
        // Flirt raises only the sg > 0 brow, by 2.3 + 1.2·flirtB, and lowers the other by 0.7.
        double y2 = y1 + flirt * (sg > 0 ? -2.3 - 1.2 * flirtB : 0.7);
        a0 += flirt * (sg > 0 ? -9 : -3);
        // The 1.3 and 1.2 scales apply after every term, curious and flirt included.
        double Y = y2 * 1.3; double A = a0 * 1.2;
        double arch = 1 + 0.25 * happy + 0.3 * surprise + 0.2 * aha - 0.25 * focus + 0.3 * flirt * (sg > 0 ? 1 : 0);
        return new Brow(Y, A, arch);
    }

    public readonly record struct LidCurve(double YE, double YC);

    /// <summary>
    /// If YE is used for both ends of a cubic Bézier and YC for both control points, the midpoint
    /// is (2·YE + 6·YC)/8 = yM. For example, yM = 0 and bow = 2 give YE = −2 and YC = 2/3.
    /// </summary>
    public static LidCurve LidCurveOf(double yM, double bow) => new(yM - bow, (4 * yM - (yM - bow)) / 3);

    // ── 眨眼 ──
    public sealed record BlinkKind(double Close, double Hold, double Open, double Depth);
    public static readonly BlinkKind BlinkNormal = new(0.075, 0.045, 0.16, 1.0);
    public static readonly BlinkKind BlinkSlow = new(0.11, 0.09, 0.26, 1.0);
    public static readonly BlinkKind BlinkHalf = new(0.07, 0.03, 0.15, 0.55);
    public static readonly BlinkKind BlinkSecond = new(0.065, 0.02, 0.14, 1);

    /// <summary>未知的种类一律回落到 <see cref="BlinkNormal"/>。</summary>
    public static BlinkKind BlinkKindOf(string kind) => kind switch
    {
        "slow" => BlinkSlow, "half" => BlinkHalf, "second" => BlinkSecond, _ => BlinkNormal,
    };

    public const double LowAmp = 0.55;
    public const double LowBack = 1.25;
    public const double DoubleGap = 0.09;
    public const double BrowLag = 0.03;
    public const double SqTail = 0.05;

    /// <summary>backOut(x) = 1 + (c+1)·(x−1)³ + c·(x−1)²，c=1.2</summary>
    private static double BackOut(double u, double c1 = 1.2) => 1 + (c1 + 1) * System.Math.Pow(u - 1, 3) + c1 * System.Math.Pow(u - 1, 2);

    /// <summary>
    /// The last phase is the lower lid's return, which lasts 1.25·Open; for BlinkNormal this gives
    /// 0.075 + 0.045 + 0.2 = 0.32.
    /// </summary>
    public static double BlinkLen(BlinkKind k) => k.Close + k.Hold + k.Open * LowBack;

    /// <returns>Up, Low, Brow, Sq —— 各自已乘 <paramref name="k"/>.Depth。
    /// 四路时序故意不同：Up 用 backOut 回弹；Low 低幅、回落时长 1.25·open；Brow 滞后 0.03s；
    /// Sq = depth·bump(tau/(close+hold+0.05))。</returns>
    public static BlinkNow BlinkOne(double tau, BlinkKind k)
    {
        // h and op are cumulative phase ends; for BlinkNormal they are 0.12 and 0.28. Outside [0,
        // op) the upper lid stays 0.
        double cl = k.Close, h = cl + k.Hold, op = h + k.Open;
        double o1 = 0;
        if (tau >= 0 && tau < cl) o1 = k.Depth * CyviroMath.Smooth(0, 1, tau / cl);
        else if (tau >= cl && tau < h) o1 = k.Depth;
        else if (tau >= h && tau < op) o1 = k.Depth * (1 - BackOut(CyviroMath.Smooth(0, 1, (tau - h) / k.Open)));

        double l1 = 0;
        double max = LowAmp * k.Depth, tail = k.Open * LowBack;
        // The lower lid eases out quadratically over close plus hold, peaking at 0.55·Depth at h,
        // then falls over the 1.25·Open tail.
        if (tau >= 0 && tau < h) l1 = max * (1 - System.Math.Pow(1 - tau / h, 2));
        else if (tau >= h && tau < h + tail) l1 = max * (1 - CyviroMath.Smooth(0, 1, (tau - h) / tail));

        // The brow follows the upper lid's shape 0.03 later, without the overshoot.
        double t2 = tau - BrowLag; double sh = 0;
        if (t2 >= 0 && t2 < cl) sh = k.Depth * CyviroMath.Smooth(0, 1, t2 / cl);
        else if (t2 >= cl && t2 < h) sh = k.Depth;
        else if (t2 >= h && t2 < op) sh = k.Depth * (1 - CyviroMath.Smooth(0, 1, (t2 - h) / k.Open));

        // The squint window spans close plus hold plus 0.05.
        double sq = k.Depth * CyviroMath.Bump(tau / (h + SqTail));
        return new BlinkNow(o1, l1, sh, sq);
    }

    public sealed record BlinkNow(double Up, double Low, double Brow, double Sq)
    {
        public static readonly BlinkNow None = new(0, 0, 0, 0);
    }

    /// <summary>总时长。double = normal 的 Close + Hold + Open + 0.09 + BlinkLen(second)；
    /// 其余种类 = BlinkLen(kind)。</summary>
    public static double BlinkTotal(string kind)
    {
        // For "double", the first blink uses normal timing without the lower-lid tail, then after
        // a 0.09 gap adds the full BlinkSecond length: 0.28 + 0.09 + 0.26 = 0.63.
        var k = BlinkKindOf(kind == "double" ? "normal" : kind);
        return kind == "double"
            ? k.Close + k.Hold + k.Open + DoubleGap + BlinkLen(BlinkSecond)
            : BlinkLen(k);
    }

    // ── 齿轮 ── X={26.8,32,37.2} Z={8,12,8}，M=0.52，y=66.6
    public static readonly double[] GearX = { 26.8, 32, 37.2 };
    /// <summary>
    /// GearX and GearZ are parallel arrays read by the same index.
    /// </summary>
    public static readonly int[] GearZ = { 8, 12, 8 };
    public const double GearM = 0.52, GearY = 66.6;

    // ── 挥手 ──
    public sealed record Wave(double Sh, double El, double Wr, double Grip);

    public static Wave WaveArm(double w, double rest, bool calm)
    {
        if (calm)
        {
            // In calm mode, g ramps up over w 0–0.4 and back down over 1.4–1.8, blending the
            // shoulder from rest to 108 and the elbow up to 50, with no wrist motion and full
            // grip.
            double g = CyviroMath.Smooth(0, 0.4, w) * (1 - CyviroMath.Smooth(1.4, 1.8, w));
            return new Wave(CyviroMath.Lerp(rest, 108, g), 50 * g, 0, 1);
        }
        double s = CyviroMath.Smooth(0, 0.32, w) * (1 - CyviroMath.Smooth(1.55, 1.95, w));
        double u = System.Math.Max(0, w - 0.32);
        // The oscillation starts at w = 0.32, runs at 2.3 cycles per unit of w and decays as
        // exp(−1.35u). The wrist term b trails the elbow term a by 1.1 rad.
        double env = System.Math.Exp(-u * 1.35) * CyviroMath.Smooth(0.22, 0.42, w);
        double a = System.Math.Sin(u * 2 * System.Math.PI * 2.3) * env, b = System.Math.Sin(u * 2 * System.Math.PI * 2.3 - 1.1) * env;
        return new Wave(
            CyviroMath.Lerp(rest, 110, s) + 5 * a * s,
            s * (52 + 30 * a),
            s * 26 * b,
            CyviroMath.Lerp(0.35, 1, s));
    }
}
