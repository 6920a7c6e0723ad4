/*
 * Records holding a ribbon's geometry and values, and a positioned light drawing whose Body
 * defaults to its Reach.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro;

public sealed record WRibbon(double Base, double Ph, Geometry Path, bool A);

public sealed record WLum(double Cx, double Cy, double Reach, bool OverStars, Action<DrawingContext> Draw)
{
    public double Body { get; init; } = Reach;
}
