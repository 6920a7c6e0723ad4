using System;
using Avalonia.Controls;
using v2rayN.Desktop.Views.Cyviro;

namespace v2rayN.Desktop.Common;

/// <summary>
/// A frame loop on the host's top level: while <c>running</c> holds it calls <c>onFrame</c> once
/// per rendered frame with the seconds since the last one (0 on the first frame after a wake,
/// never more than <see cref="CyviroMath.MaxDt"/>), and it stops by itself when <c>running</c>
/// turns false. <see cref="Kick"/> wakes it again; attaching the host to a window kicks it too.
/// </summary>
public sealed class CyviroFrameClock
{
    private readonly Control _host;
    private readonly Func<bool> _running;
    private readonly Action<double> _onFrame;
    private bool _requested;
    private TimeSpan? _last;

    public CyviroFrameClock(Control host, Func<bool> running, Action<double> onFrame)
    {
        _host = host;
        _running = running;
        _onFrame = onFrame;
        host.AttachedToVisualTree += (_, _) => Kick();
    }

    public void Kick()
    {
        if (_requested || !_running()) return;
        var top = TopLevel.GetTopLevel(_host);
        if (top is null) return;
        _requested = true;
        _last = null;
        top.RequestAnimationFrame(OnFrame);
    }

    private void OnFrame(TimeSpan now)
    {
        _requested = false;
        if (!_running()) { _last = null; return; }
        var dt = _last is { } l ? Math.Clamp((now - l).TotalSeconds, 0, CyviroMath.MaxDt) : 0;
        _last = now;
        _onFrame(dt);
        var top = TopLevel.GetTopLevel(_host);
        if (top is null || !_running()) { _last = null; return; }
        _requested = true;
        top.RequestAnimationFrame(OnFrame);
    }
}
