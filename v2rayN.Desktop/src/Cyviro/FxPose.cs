/*
 * Provides motion-timing helpers and effect builders for a character pose: clamping, smoothstep,
 * linear interpolation, a sine bump, second-order step responses, keyframed channels, a normalized
 * kick, heartbeat pulses and blink compositing. Ch stacks one StepResp per key to give a
 * time-driven channel. WaveFx maps elapsed wave time to arm angles, and CupArms solves both arms
 * toward fixed hand points. FxPose applies anger by temporarily raising Focus and Squint on its
 * shared PoseInput, calling CyviroPoser.ApplyPose, restoring both values, and then reshaping both
 * eye poses.
 */
namespace v2rayN.Desktop.Views.Cyviro;

// FxPose.cs —— 姿态层的运动部分：时序工具、阻尼响应、心跳、眨眼、挥手、捧杯手臂与愤怒表情。
public static class FxConst
{
    // —— 速度旋钮 TIMESCALE ——
    public const double TimeScale = 1.3;
    // —— 身体(坐标) ——
    public const double HeartW = 14.8;
    public const double HeartCx = 32; // 两心中点 X
    public const double HeartCy = 55.2;
    public const double HeartK = 0.6;
    public const double CollarY = 45.6;
    public const double ShoulderX = 45.6;
    public const double ShoulderY = 52;
    public const double ArmL = 11;
    public const double Upper = 5.6;
    public const string AccKind = "#00FFA3";
    public const string AccAngry = "#EF4444";
    public static double C01(double x) { return CyviroMath.Clamp01(x); } // 夹到 0..1 = CyviroMath.Clamp01
    // Hermite: 3x²−2x³
    public static double Ss(double x) { double c = CyviroMath.Clamp01(x); return c * c * (3 - 2 * c); }
    public static double LerpD(double a, double b, double k) { return a + (b - a) * k; }
    // sin(π x) 单峰窗
    public static double BumpD(double x) { return (x <= 0 || x >= 1) ? 0 : System.Math.Sin(System.Math.PI * x); }
    // 二阶系统阶跃响应(从 0→1):ζ<1 欠阻尼越摆越小、ζ=1 临界、ζ>1 过阻尼无过冲。
    public static double StepResp(double tau, double z, double w)
    {
        if (tau <= 0) return 0;
        // Every ζ of 1 or more takes the critically damped form 1−e^(−ωτ)(1+ωτ), so z itself is
        // not used on this branch.
        if (z >= 1) return 1 - System.Math.Exp(-w * tau) * (1 + w * tau);
        // Damped frequency ωd = ω√(1−ζ²), which is positive here because ζ < 1.
        double wd = w * System.Math.Sqrt(1 - z * z);
        return 1 - System.Math.Exp(-z * w * tau) * (System.Math.Cos(wd * tau) + z * w / wd * System.Math.Sin(wd * tau));
    }
    // 时间关键帧 KEYS:[{t,v,z,w}...] (t=起触秒, v=目标量, z=阻尼比 ζ, w=自然频率 ωn)
    // 该帧效果只在 t 之后平滑放送, 到点前为 0。
    // 通道值 = Ch(v0,t,keys):基 v0 上叠放每段 (v−上一目标值)·StepResp(t−t_i,z_i,w_i)。
    public static double[] K(double t, double v, double z, double w) { return new[] { t, v, z, w }; }
    public static double Ch(double v0, double t, params double[][] keys)
    {
        double cur = v0, last = v0;
        // Each key adds the change from the previous target, weighted by its own response, in list
        // order. For example, Ch(0, t, K(1,10,..), K(2,4,..)) is 0 before t = 1, and once both
        // keys settle it is 0 + 10·1 + (4−10)·1 = 4.
        foreach (var e in keys) { cur += (e[1] - last) * StepResp(t - e[0], e[2], e[3]); last = e[1]; }
        return cur;
    }
    // 归一化欠阻尼冲击(峰值 1)。
    public static double Kick(double tau, double w, double z = 0.45)
    {
        if (tau <= 0) return 0;
        double wd = w * System.Math.Sqrt(1 - z * z);
        // The first peak of e^(−ζωτ)·sin(ωdτ) falls where tan(ωd·td) = √(1−ζ²)/ζ. For this to
        // hold, z must lie strictly between 0 and 1.
        double td = System.Math.Atan(System.Math.Sqrt(1 - z * z) / z) / wd; // 峰值时刻
        double kn = System.Math.Exp(-z * w * td) * System.Math.Sin(wd * td); // 用于归一化
        // Dividing by the curve's own value at td makes the peak exactly 1.
        return System.Math.Exp(-z * w * tau) * System.Math.Sin(wd * tau) / kn;
    }
    // 单次心跳: 0.04s 与 0.22s 处两个高斯脉冲(第二个按 HeartK 缩放), 0..0.5s 之外为 0。
    public static double BeatFx(double tau)
    {
        // The Gaussian width is 0.05 s, so 0.1 s from a centre the pulse has fallen to e^(−4).
        double G(double x, double c) { double d = (x - c) / 0.05; return System.Math.Exp(-d * d); }
        if (tau < 0 || tau > 0.5) return 0;
        return G(tau, 0.040) + HeartK * G(tau, 0.22);
    }
    // 眨眼: 按 (起始时刻, 类型) 取各眨一次的合成(上眼睑取绝对值最大者, 其余取最大值)。
    public static CyviroGeom.BlinkNow BlinksFx(double t, params (double baseAt, string kind)[] list)
    {
        double up = 0, low = 0, brw = 0, sq = 0;
        foreach (var l in list)
        {
            var n = CyviroGeom.BlinkOne(t - l.baseAt, CyviroGeom.BlinkKindOf(l.kind));
            // The sign of the largest-magnitude lid value is kept, so the direction of the
            // strongest blink wins.
            if (System.Math.Abs(n.Up) > System.Math.Abs(up)) up = n.Up;
            low = System.Math.Max(low, n.Low); brw = System.Math.Max(brw, n.Brow); sq = System.Math.Max(sq, n.Sq);
        }
        return new CyviroGeom.BlinkNow(up, low, brw, sq);
    }

    // 青筋: 4 道各旋转 π/2 的二次曲线。
    public static PathRec VeinPath()
    {
        var r = new PathRec();
        for (int i = 0; i < 4; i++)
        {
            // Each stroke is rotated by i·90°, which places four copies around the origin.
            double a = i * System.Math.PI / 2, c = System.Math.Cos(a), s = System.Math.Sin(a);
            double Rx(double x, double y) { return x * c - y * s; }
            double Ry(double x, double y) { return x * s + y * c; }
            r.MoveTo(Rx(0.9, -3.4), Ry(0.9, -3.4));
            r.QuadTo(Rx(0.9, -0.9), Ry(0.9, -0.9), Rx(3.4, -0.9), Ry(3.4, -0.9));
        }
        return r;
    }
    public static PathRec Vein => VeinLazy.Value;
    /// <summary>
    /// The path is built on first access and the same instance is returned afterwards.
    /// </summary>
    static readonly System.Lazy<PathRec> VeinLazy = new(VeinPath);
}

public sealed record WaveFx(double Deg, double Elbow, double Wrist, double Grip, double K)
{
    public static WaveFx Of(double w, double rest, double len = 1.95)
    {
        // The envelope g rises over the first 0.32 s and falls over the 0.4 s before len. For
        // example, with w = 1.0 and len = 1.95, Ss(3.125) = 1 and Ss(−1.375) = 0, so g = 1.
        double g = FxConst.Ss(w / 0.32) * (1 - FxConst.Ss((w - (len - 0.4)) / 0.4));
        double t = System.Math.Max(0, w - 0.32);
        // The swing fades in between 0.22 s and 0.42 s, then decays at a rate of 1.35 per second.
        double e = System.Math.Exp(-t * 1.35) * FxConst.Ss((w - 0.22) / 0.2);
        // Both oscillations run at 2.3 Hz, and the wrist lags the elbow by 1.1 rad.
        double s1 = System.Math.Sin(t * 2 * System.Math.PI * 2.3) * e, s2 = System.Math.Sin(t * 2 * System.Math.PI * 2.3 - 1.1) * e;
        // When g = 0, the result is Deg = rest, zero elbow and wrist, and grip 0.35. When g = 1,
        // the arm centres on 110° with a ±5° wobble.
        return new WaveFx(FxConst.LerpD(rest, 110, g) + 5 * s1 * g, g * (52 + 30 * s1), g * 26 * s2, FxConst.LerpD(0.35, 1, g), g);
    }
}

public sealed record CupArms(CyviroGeom.Solve R, CyviroGeom.Solve L)
{
    /// <summary>
    /// The sides are mirrored by ±1, and the hand targets sit 4.6 on either side of x = 32.
    /// </summary>
    public static CupArms Make() => new(CyviroGeom.ArmSolve(1, 36.6, 57.6, 0), CyviroGeom.ArmSolve(-1, 27.4, 57.6, 0));
}

// 姿态量 = 输入摆设（PoseInput）+ 愤怒程度。
public sealed class FxPose
{
    public static double BodyTyOf(PoseInput p) => CyviroGeom.BodyTy(p.Feet, p.Lift, p.Hop, p.Crouch, p.Bob);
    public static CyviroGeom.Head HeadGeomOf(PoseInput p) => CyviroGeom.HeadGeom(BodyTyOf(p), p.Neck, p.Hide, p.Surprise, p.Turn, p.Shift, p.Gx, p.Gy, p.LagX, p.LagY, p.Proud);
    public double Anger;

    public readonly PoseInput P = new();

    /// <summary>
    /// At a = 1, the pupil radius shrinks by 0.25 but never below 0.9, and the other four fields
    /// shift linearly with a.
    /// </summary>
    static EyePose Angry(EyePose e, double a) => e with { PupilR = System.Math.Max(0.9, e.PupilR - 0.25 * a), Lt = e.Lt - 9 * a, BrowY = e.BrowY + 1.95 * a, BrowA = e.BrowA - 16.8 * a, BrowArch = e.BrowArch - 0.12 * a };

    public static CyviroPoser.Result Apply(FxPose f)
    {
        // Clamping keeps negative anger, or anger above 1, inside 0..1.
        double ag = CyviroMath.Clamp01(f.Anger);
        var p = f.P;
        // Anger raises Focus and Squint on the shared PoseInput for this call only, capped at 1;
        // the original values are put back once the pose is built.
        var focus0 = p.Focus; var squint0 = p.Squint;
        // For example, with ag = 1 and Focus at 0.6, the boost gives min(1, 1.15) = 1.
        if (ag > 0) { p.Focus = System.Math.Min(1, p.Focus + 0.55 * ag); p.Squint = System.Math.Min(1, p.Squint + 0.45 * ag); }
        var r = CyviroPoser.ApplyPose(p);
        p.Focus = focus0; p.Squint = squint0;
        if (ag <= 0) return r;
        // Only the two eye poses are replaced on the copied result.
        return r with { Pose = r.Pose with { EyeL = Angry(r.Pose.EyeL, ag), EyeR = Angry(r.Pose.EyeR, ag) } };
    }
}
