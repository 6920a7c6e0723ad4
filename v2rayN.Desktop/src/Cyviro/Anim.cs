/*
 * Immutable records hold animation values: Blob holds one shape's visibility, position and shape
 * parameters, DropP the timings and deformation amounts of a drop, and Emerge per-part values;
 * with-expressions copy them with changes.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using ReactiveUI;

namespace v2rayN.Desktop.Views.Cyviro;

public sealed record Blob(
    bool Show = false, string Phase = "",
    double Cx = 0, double Cy = 0, double A = 1, double B = 1, double N = 2,
    double Tail = 0, double Ang = 0, double Wob = 0, double Neck = 0,
    double Op = 1, double RemX = 0, double RemY = 0, double RemR = 0)
{
    /// <summary>
    /// Uses every default, so Show is false.
    /// </summary>
    public static readonly Blob None = new();
}

public sealed record DropP(double T0, double TF, double Tf, double Te,
    double Stretch, double Squash, double ZL, double Wake, bool Heavy = false)
{
    /// <summary>
    /// Computed on each read, e.g. TF 1.2 and Tf 0.3 give 1.5.
    /// </summary>
    public double TI => TF + Tf;  // end of the whole drop
}

public sealed record Emerge(bool On, double Legs, double HeadX, double HeadY,
    double ArmR, double ArmL, double Stroke, double Wake)
{
    /// <summary>
    /// Every part value is 1, but Wake is -9.
    /// </summary>
    public static readonly Emerge Full = new(On: true, Legs: 1, HeadX: 1, HeadY: 1, ArmR: 1, ArmL: 1, Stroke: 1, Wake: -9);
}
