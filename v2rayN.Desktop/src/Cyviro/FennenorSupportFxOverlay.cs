using System;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using v2rayN.Desktop.Base;
using v2rayN.Desktop.Views.Cyviro;

namespace v2rayN.Desktop.Views;

/// <summary>
/// Plays one gesture scene (<see cref="FxDraw.Frame"/>) over the support chat: the effect's kind
/// names a camera or wall-edge variant; the scene runs to its end, then <see cref="Finished"/>
/// reports the effect's id. It takes no pointer input.
/// </summary>
public sealed partial class FennenorSupportFxOverlay : CyviroCanvas
{
    private FxScene? _scene;
    private FxVariant? _variant;
    private long _id;
    private double _t;

    public event Action<long>? Finished;

    public FennenorSupportFxOverlay()
    {
        IsHitTestVisible = false;
    }

    /// <summary>The variant of an effect kind ("cam_k1" ... "edge_aB"), or null for an unknown kind.</summary>
    public static FxVariant? VariantOf(string kind)
    {
        if (CamVariant.All.FirstOrDefault(v => v.Id == kind) is { } c) return new FxVariant(Cam: c);
        if (FxEdgeVariants.All.FirstOrDefault(v => v.Id == kind) is { } e) return new FxVariant(Edge: e);
        return null;
    }

    /// <summary>Start effect <paramref name="id"/> of <paramref name="kind"/> unless it is the one already playing.</summary>
    public void Play(long id, string kind)
    {
        if (_variant is not null && id == _id) return;
        if (VariantOf(kind) is not { } v) return;
        _variant = v;
        _id = id;
        _t = 0;
        Clock.Kick();
        InvalidateVisual();
    }

    public void Stop()
    {
        _variant = null;
        InvalidateVisual();
    }

    protected override bool IsRunning => _variant is not null;

    protected override void Step(double dt)
    {
        if (_variant is not { } v) return;
        _t += dt;
        if (_t < v.Dur) return;
        _variant = null;
        Finished?.Invoke(_id);
    }

    public override void Render(DrawingContext dc)
    {
        if (_variant is not { } v || Bounds.Width <= 0 || Bounds.Height <= 0) return;
        if (_scene is null || _scene.W != Bounds.Width || _scene.H != Bounds.Height) _scene = new FxScene(Bounds.Width, Bounds.Height);
        FxDraw.Frame(dc, _scene, v, _t, 1, FennenorReduceMotion.IsReduced);
    }
}
