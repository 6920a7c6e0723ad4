/*
 * Holds drawing assets and shared settings for an effects layer. FxArt parses its fixed geometries
 * once per instance. It also owns reusable PathRec buffers and a PathPool, which other code fills.
 * FxHooks is a set of mutable fields that other code writes and reads: puff amount, fist states,
 * layering flags, emerge mode, TorsoA, a flag name and a drawer callback. FxFist is an immutable
 * record of one fist's parameters.
 */
using Avalonia;
using Avalonia.Media;
using System;
namespace v2rayN.Desktop.Views.Cyviro;

#nullable disable
public sealed class FxArt
{
  /// <summary>
  /// Text copies of the Heart and HeartShine path data parsed below, matching the strings CyviroArt
  /// also parses. The text form and the parsed form agree only while both are edited together.
  /// </summary>
  public const string HeartD = "M32 56.4 C26.2 52.6 24.6 49.6 24.6 47.6 C24.6 45.5 26.2 44.1 28 44.1 C29.7 44.1 31 45.1 32 46.7 C33 45.1 34.3 44.1 36 44.1 C37.8 44.1 39.4 45.5 39.4 47.6 C39.4 49.6 37.8 52.6 32 56.4 Z";
  public const string HeartShineD = "M27.6 46.6 Q28.6 45.5 30 46.2";
  public readonly PathRec Blob = new PathRec();
  public double BodyLen = -1.0;
  public readonly PathRec Cord = new PathRec();
  public readonly PathRec CordCur = new PathRec();
  /// <summary>
  /// Closed ellipse built from two SVG half-arcs, 3.2 wide and 2.4 tall, centered at the origin.
  /// </summary>
  public readonly Geometry Dust = Svg.Path("M-1.6 0 a1.6 1.2 0 1 0 3.2 0 a1.6 1.2 0 1 0 -3.2 0 Z");
  public readonly Geometry EdgeHi = Svg.Path("M-1 -1.9 H0.6");
  public readonly Geometry EdgeLines = Svg.Path("M0.9 -2.3 V-1.15 M0.9 1.15 V2.3 M-0.6 -2.3 V2.3");
  public readonly Geometry Finger = Svg.Path("M-1.02 -3.6 V-10.3 Q-1.02 -11.75 0 -11.75 Q1.02 -11.75 1.02 -10.3 V-3.6 Z");
  public readonly Geometry FingerJoint = Svg.Path("M-0.7 -6.4 Q0 -6 0.7 -6.4");
  public readonly Geometry Fist = Svg.Path("M-3.1 -0.2 V-3.9 Q-3.1 -5.4 -2.05 -5.4 Q-1.05 -5.4 -1 -4.3 L1 -4.3 Q1.05 -5.4 2.05 -5.4 Q3.1 -5.4 3.1 -3.9 V-0.2 Q3.1 1.3 1.6 1.3 H-1.6 Q-3.1 1.3 -3.1 -0.2 Z");
  public readonly Geometry FistHi = Svg.Path("M-2.2 -4.6 Q-1.9 -5 -1.5 -4.9");
  public readonly Geometry FistLines = Svg.Path("M-2.95 -3.1 Q-2.05 -2.55 -1.1 -3.1 M1.1 -3.1 Q2.05 -2.55 2.95 -3.1");
  public readonly Geometry Heart = Svg.Path("M32 56.4 C26.2 52.6 24.6 49.6 24.6 47.6 C24.6 45.5 26.2 44.1 28 44.1 C29.7 44.1 31 45.1 32 46.7 C33 45.1 34.3 44.1 36 44.1 C37.8 44.1 39.4 45.5 39.4 47.6 C39.4 49.6 37.8 52.6 32 56.4 Z");
  public readonly Geometry HeartShine = Svg.Path("M27.6 46.6 Q28.6 45.5 30 46.2");
  public readonly Geometry Nail = Svg.Path("M-0.42 -10.3 V-8.1");
  public readonly PathRec Neck = new PathRec();
  public readonly PathPool Pool = new PathPool();
  /// <summary>
  /// Three circles, each drawn as two half-arcs: radius 2.2 at (0, 0), radius 1.75 at (2.35, -0.9)
  /// and radius 1.6 at (-2.3, -0.4).
  /// </summary>
  public readonly Geometry Puff = Svg.Path("M-2.2 0 a2.2 2.2 0 1 0 4.4 0 a2.2 2.2 0 1 0 -4.4 0 Z M0.6 -0.9 a1.75 1.75 0 1 0 3.5 0 a1.75 1.75 0 1 0 -3.5 0 Z M-3.9 -0.4 a1.6 1.6 0 1 0 3.2 0 a1.6 1.6 0 1 0 -3.2 0 Z");
  public readonly PathRec Rays = new PathRec();
  public readonly PathRec Spec = new PathRec();
  public readonly Geometry Thumb = Svg.Path("M-2.7 -1.05 Q-0.7 -0.15 1.75 -1.35");
  public readonly Geometry Vein = FxConst.VeinPath().ToGeometry();
  public FxArt()
  {
  }
}

public sealed class FxHooks
{
  public readonly Avalonia.Media.Color Angry = Svg.Rgb(FxConst.AccAngry);
  public double Puff;
  public bool PuffWhole;
  public FxFist FistR;
  public FxFist FistL;
  public FistStyle FistStyle;
  /// <summary>
  /// True only for FistStyle.Edge; every other style gives false.
  /// </summary>
  public bool FistsOnTop => FistStyle == FistStyle.Edge;

  public bool FrontR;
  public bool FrontL;
  public Emerge Emerge = Emerge.Full;
  public double TorsoA = 1.0;
  public Action<DrawingContext, string> FlagDrawer;
  public string Flag = "";

  /// <summary>
  /// A positive sg picks the right fist, while zero and negative values pick the left one. The
  /// result is null if that side's field was never set.
  /// </summary>
  public FxFist FistOf(double sg) => sg > 0.0 ? FistR : FistL;
}

/// <summary>
/// Positional record with value equality. When omitted, Pump defaults to 0 and Sc defaults to 1.
/// </summary>
public sealed record FxFist(double K, double Fin, double Pump = 0.0, double Sc = 1.0);
