/*
 * Computes time-driven animation values and provides two Avalonia controls that redraw from them.
 * ScanProgress turns elapsed milliseconds into a repeating linear offset. PulseScale turns them
 * into an eased scale that rises on even half-periods and falls on odd ones. A caller samples both
 * from one clock and passes the results to SetProgress and SetScale, which store the value and
 * invalidate only when it changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace v2rayN.Desktop.Views;

/// <summary>
/// 扫描/脉冲动画的纯数学（供代码绘制场景使用）。
/// </summary>
public static class FennenorTrialExpiredMotion
{
    public const double ScanPeriodMs = 3000;
    public const double PulseHalfMs = 1000;

    /// <summary>横向高光光束位移：-20%..120%，3s 线性重复。</summary>
    public static double ScanProgress(double ms)
    {
        // Adding the period and taking the modulus again keeps t in [0,1) for negative input: -500
        // gives -500, then 2500, so t is about 0.833.
        var t = ((ms % ScanPeriodMs) + ScanPeriodMs) % ScanPeriodMs / ScanPeriodMs;
        return -0.2 + 1.4 * t;
    }

    /// <summary>脉冲缩放 0.8..1.2，1s 半周期，alternate 反向。</summary>
    public static double PulseScale(double ms)
    {
        // For ms=2500, halfIndex is 2 and phase is 0.5, so the scale is rising; for ms=1500, index
        // 1 is odd and eases 1-0.5 instead.
        var halfIndex = Math.Floor(ms / PulseHalfMs);
        var phase = (ms - halfIndex * PulseHalfMs) / PulseHalfMs;
        // The checked cast throws for NaN or values beyond long range.
        var eased = checked((long)halfIndex) % 2 == 0 ? FastOutSlowIn(phase) : FastOutSlowIn(1 - phase);
        return 0.8 + 0.4 * eased;
    }

    /// <summary>cubic-bezier(0.4,0,0.2,1)：先慢后快再停。</summary>
    public static double FastOutSlowIn(double x) => CubicBezier(0.4, 0, 0.2, 1, Math.Clamp(x, 0, 1));

    private static double CubicBezier(double x1, double y1, double x2, double y2, double x)
    {
        // The curve passes through (0,0) and (1,1), so endpoints return unchanged.
        if (x <= 0 || x >= 1) return x;
        // 二分法求 t 使 Bx(t) = x
        var low = 0.0;
        var high = 1.0;
        var t = x;
        // Bisection relies on Bx rising with t; 40 halvings narrow the interval to 2^-40.
        for (var i = 0; i < 40; i++)
        {
            t = (low + high) / 2;
            var bx = Bez(x1, x2, t);
            if (Math.Abs(bx - x) < 1e-7) break;
            if (bx < x)
            {
                low = t;
            }
            else
            {
                high = t;
            }
        }
        return Bez(y1, y2, t);
    }

    private static double Bez(double a, double b, double t)
    {
        // 三次贝塞尔（起点 0、终点 1）
        var it = 1 - t;
        // Bernstein form with P0=0 and P3=1.
        return 3 * it * it * t * a + 3 * it * t * t * b + t * t * t;
    }
}

/// <summary>
/// 横向高光光束。
/// </summary>
public sealed class FennenorTrialScanLine : Control
{
    private static readonly Avalonia.Media.Color Brand = Avalonia.Media.Color.Parse("#00FFA3");
    private double _progress = -1;

    public void SetProgress(double progress)
    {
        if (Math.Abs(progress - _progress) < 1e-9) return;
        _progress = progress;
        InvalidateVisual();
    }
}

/// <summary>
/// 脉冲品牌点：scale 0.8..1.2（1s 半周期 alternate），带 16px 模糊阴影。
/// </summary>
public sealed class FennenorTrialPulseDot : Control
{
    private static readonly IBrush BrandBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#00FFA3"));
    private double _scale = 0.8;

    public void SetScale(double scale)
    {
        if (Math.Abs(scale - _scale) < 1e-9) return;
        _scale = scale;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var c = new Point(Bounds.Width / 2, Bounds.Height / 2);
        // 绕中心缩放：先平移到原点再缩放再平移回（transform 相对原点，直接传矩阵会把点丢出原位）。
        var transform = Matrix.CreateTranslation(-c.X, -c.Y)
                        * Matrix.CreateScale(_scale, _scale)
                        * Matrix.CreateTranslation(c.X, c.Y);
        using (context.PushTransform(transform))
        {
            var rect = new Rect(0, 0, Bounds.Width, Bounds.Height);
            // A null brush draws only the shadow; the radius makes the shape circular.
            context.DrawRectangle(null, null, new RoundedRect(rect, Bounds.Width / 2),
                new BoxShadows(new BoxShadow { Blur = 16, Color = Avalonia.Media.Color.Parse("#00FFA3") }));
            context.DrawEllipse(BrandBrush, null, rect);
        }
    }
}
