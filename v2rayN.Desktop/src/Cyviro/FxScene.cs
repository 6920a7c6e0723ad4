using Avalonia;
using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro;

/// <summary>How fists are drawn: the camera fist in the hand, or the edge fist above the body.</summary>
public enum FistStyle
{
    Camera,
    Edge,
}

/// <summary>One gesture scene to play: a camera/drop variant or a wall-edge variant.</summary>
public sealed record FxVariant(CamVariant? Cam = null, EdgeVariant? Edge = null)
{
    public string Id => Cam?.Id ?? Edge?.Id ?? "";

    public double Dur => Cam?.Dur ?? Edge?.Dur ?? 0;
}

/// <summary>
/// The camera the drop falls from: its pupil centre, half width, and whether it is a real camera
/// (the drop then bulges sideways out of it as it leaves).
/// </summary>
public sealed record CamSrc(double X, double Y, double Hw, bool Cam);

/// <summary>
/// Full-screen layout of the camera scenes: the figure's anchor (feet at Ay), one scale S0 shared
/// with <see cref="Lay3"/>, the camera source with the point the drop hangs from, and the landing
/// point T (the figure's chest) with the blob's half axes A, B there.
/// </summary>
public sealed class Lay2
{
    public readonly double W, H, S0, Ax, Ay, A, B;
    public readonly CamSrc Src;
    public readonly Point Hang, T;

    public Lay2(double w, double h)
    {
        W = w; H = h;
        S0 = System.Math.Min(0.56 * w, 0.27 * h) / 52.0;
        Ax = 0.5 * w;
        Ay = 0.86 * h;
        Src = new CamSrc(0.5 * w, System.Math.Max(10, 0.035 * h), 5.5, true);
        Hang = new Point(Src.X, Src.Y + 14);
        T = new Point(Ax, Ay + (57.5 - CyviroGeom.FootY) * S0);
        A = 17 * S0;
        B = 15 * S0;
    }
}

/// <summary>Everything <see cref="FxDraw.Frame"/> draws a scene with, laid out for one size.</summary>
public sealed class FxScene
{
    public static readonly Stop[] TintKind =
    [
        new Stop(0.0, Svg.Rgb("#020a06", 0.86)),
        new Stop(1.0, Svg.Rgb("#04140d", 0.78)),
    ];

    public static readonly Stop[] TintAngry =
    [
        new Stop(0.0, Svg.Rgb("#120404", 0.86)),
        new Stop(1.0, Svg.Rgb("#1c0707", 0.78)),
    ];

    public readonly double W, H;
    public readonly Lay2 Lay2;
    public readonly Lay3 Lay3;
    public readonly FxArt Fx = new();
    public readonly CyviroArt Art = new();
    public readonly FxHooks Hooks = new();

    public FxScene(double w, double h)
    {
        W = w; H = h;
        Lay2 = new Lay2(w, h);
        Lay3 = new Lay3(w, h);
    }
}

/// <summary>A world layer drawing at time t; calm freezes its motion.</summary>
public delegate void WLayer(DrawingContext dc, double t, bool calm);
