using Avalonia;
using Avalonia.Media;
using v2rayN.Desktop.Base;
using v2rayN.Desktop.Views.Cyviro;

namespace v2rayN.Desktop.Views;

/// <summary>
/// The companion's head and shoulders as a small round avatar (support chat header): a calm,
/// connected engine of its own, stepped while visible, with the figure cropped to the circle.
/// </summary>
public sealed class FennenorCyviroAvatar : CyviroCanvas
{
    private readonly CyviroEngine _engine = new() { Calm = FennenorReduceMotion.IsReduced, FitSky = false };
    private readonly CyviroArt _art = new();
    private readonly FxArt _fx = new();
    private readonly FxHooks _hooks = new();
    private CyviroFrame? _frame;

    public FennenorCyviroAvatar()
    {
        _engine.SetApp(CyviroEngine.App.Connected);
    }

    protected override void Step(double dt)
    {
        _engine.Advance(dt);
        _frame = CyviroRender.Render(_engine);
    }

    public override void Render(DrawingContext dc)
    {
        var s = System.Math.Min(Bounds.Width, Bounds.Height);
        if (s <= 0) return;
        _frame ??= CyviroRender.Render(_engine);
        var r = s / 2;
        using (SafeScope.Clip(dc, new EllipseGeometry(new Rect(Bounds.Width / 2 - r, Bounds.Height / 2 - r, s, s))))
        // head and chest (figure units 14..70) fill the circle
        using (dc.PushTransform(Mx.Chain(Mx.T(Bounds.Width / 2, Bounds.Height / 2), Mx.S(s / 56), Mx.T(-32, -42))))
        {
            CyviroFigure.Draw(dc, _frame.Pose, _frame.Col, _art, _fx, _hooks);
        }
    }
}
