/*
 * Declares two immutable positional records that group numeric pose values, one for an eye and one
 * for an arm. They hold no behavior beyond record equality and with-copying.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace v2rayN.Desktop.Views.Cyviro;

public sealed record EyePose(double Dx, double Dy, double Droop, double K, double KSq,
    double IrisX, double IrisY, double GlintX, double GlintY, double PupilR,
    double YMu, double BowU, double Lt, double YMl, double BowL,
    double PingR, double PingA, double BrowY, double BrowA, double BrowArch, double Up, double Low);

/// <summary>
/// Front is the only boolean; every other component is a double.
/// </summary>
public sealed record ArmPose(bool Front,
    double Sx, double Sy, double Ex, double Ey, double Hx, double Hy,  // upper arm / elbow / forearm end
    double Ang, double F1, double F2, double TipX, double TipY);      // forearm / fist
