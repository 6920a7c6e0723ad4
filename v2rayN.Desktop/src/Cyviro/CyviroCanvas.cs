using Avalonia.Controls;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.Base;

/// <summary>
/// A control that steps an animation each frame while it is visible and redraws itself: the
/// frame clock calls <see cref="Step"/> and then invalidates the visual.
/// </summary>
public abstract class CyviroCanvas : Control
{
    protected CyviroCanvas()
    {
        Clock = new CyviroFrameClock(this, () => IsVisible && IsRunning, dt =>
        {
            Step(dt);
            InvalidateVisual();
        });
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty) Clock.Kick();
        };
    }

    protected CyviroFrameClock Clock { get; }

    /// <summary>Whether there is anything left to animate.</summary>
    protected virtual bool IsRunning => true;

    /// <summary>Advance by dt seconds (0 on the first frame after a wake).</summary>
    protected abstract void Step(double dt);
}
