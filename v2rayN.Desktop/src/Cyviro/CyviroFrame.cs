/*
 * Immutable records bundle one frame's drawing inputs: PlugFrame and BubbleFrame nest inside
 * CyviroFrame, alongside world, dust, pose, shadow and geometry values and Avalonia colors.
 */
using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro;

public sealed record PlugFrame(
    PlugOut Plug, CordOut Cord,
    double Lit, string Type, string Type2,
    CyviroEngine.PlugPhase Phase, double PulseU, double SparkK,
    double HomeWin, double PlugWin, Color Col);

public sealed record BubbleFrame(
    double A, double K, double X, double Y,
    double TipX, double TipY, double Cx, double Cy);

/// <summary>
/// Record equality compares each member with its own Equals, so nested PlugFrame and BubbleFrame
/// values compare by content.
/// </summary>
public sealed record CyviroFrame(
    WorldFrame World, DustFrame Dust, Pose Pose, string Flag,
    CyviroEngine.FrameXf Frame, Color Ring, double RingA,
    PlugFrame Plug, BubbleFrame Bubble,
    double ShadowX, double ShadowY, double ShadowRx, double ShadowRy,
    CyviroEngine.Geo Geo, Color Col);
