/*
 * Declares immutable records for one drawing frame: a CamFrame holds pose, parts and an optional
 * Ink, which can itself carry an InkCord and Rays.
 */
namespace v2rayN.Desktop.Views.Cyviro;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

/// <summary>
/// Record equality compares CamSeg by array reference, not by its contents.
/// </summary>
public sealed record InkCord(Route Route, double F, double[][] CamSeg, double O, double Cur, double CurO);

public sealed record Rays(double X, double Y, double K, double S);

/// <summary>
/// Only H is required, so Ink(h) leaves Routes, Fill, Cord and Rays null, with LineO, Zoom and O at
/// 1.0 and Hot, Dx and Dy at 0.0.
/// </summary>
public sealed record Ink(HeartAt H, System.Collections.Generic.IReadOnlyList<InkRoute> Routes = null, double Hot = 0.0, double LineO = 1.0, InkFill Fill = null, double Zoom = 1.0, double Dx = 0.0, double Dy = 0.0, double O = 1.0, InkCord Cord = null, Rays? Rays = null);

public sealed record CamFrame(CamF F, FxPose Pose, System.Collections.Generic.IReadOnlyList<Part> Parts, Emerge E, Ink Ink = null, FxFist FistR = null, FxFist FistL = null, double Puff = 0.0, bool ForceR = false, bool ForceL = false);
