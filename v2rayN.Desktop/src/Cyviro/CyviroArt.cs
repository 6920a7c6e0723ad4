/*
 * Holds the vector art and palette for one drawing set. Each instance parses its fixed path
 * geometries through Svg.Path. The constructor then builds two more by computation: Fibers, a ring
 * of short slanted strokes, and Gears, one toothed outline per entry of CyviroGeom.GearZ. Gradient
 * stop arrays and flat colors are static, so every instance shares them. Some geometries use
 * coordinates of roughly x 17 to 47 and y 40 to 70, while others are centered near the origin.
 */
using Avalonia;
using Avalonia.Media;
using System;
using System.Linq;
namespace v2rayN.Desktop.Views.Cyviro;

#nullable disable
public sealed class CyviroArt
{
  public readonly Geometry Body = Svg.Path("M21.2 45 H42.8 Q45.6 45 45.8 47.8 L46.4 67 Q46.4 70 43.4 70 H20.6 Q17.6 70 17.6 67 L18.2 47.8 Q18.4 45 21.2 45 Z");
  public readonly Geometry Brow = Svg.Path("M-4.3 -0.1 C-3 -1.5 3 -1.5 4.3 -0.1 C4.75 0.35 4.45 1.05 3.8 0.95 C2 0.3 -2 0.3 -3.8 0.95 C-4.45 1.05 -4.75 0.35 -4.3 -0.1 Z");
  public readonly Geometry BrowAcc = Svg.Path("M-3.3 0.62 C-1.4 0.1 1.4 0.1 3.3 0.62");
  public readonly Geometry BrowHi = Svg.Path("M-3.4 -0.55 C-1.6 -1.15 1.6 -1.15 3.4 -0.55");
  public readonly Geometry Emblem = Svg.Path("M32 48.6 L39.2 50.7 V55.3 C39.2 59.1 36.4 61.4 32 62.6 C27.6 61.4 24.8 59.1 24.8 55.3 V50.7 Z");
  public readonly Geometry Eye = Svg.Path("M-6.2 -3.6 C-5.2 -5.6 2.6 -6.8 5.6 -5.6 C7.8 -4.2 8 3.6 6 5.4 C3.4 6.8 -4.2 6.2 -6 4.4 C-7.2 2.6 -7.2 -1.6 -6.2 -3.6 Z");
  public readonly Geometry Fibers;
  public readonly Geometry Finger1 = Svg.Path("M0.5 -0.7 Q3.2 -3.2 5.6 -1.4");
  public readonly Geometry Finger2 = Svg.Path("M0.5 0.7 Q3.2 3.2 5.6 1.4");
  public readonly Geometry Foot = Svg.Path("M-6.6 0 C-6.6 -4.2 -3.2 -5 0 -5 C3.4 -5 6.8 -3.8 6.8 -1 V0 Z");
  public readonly Geometry GlintArc = Svg.Path("M-3.5 3.1 Q-0.8 4.9 2.9 4.1");
  /// <summary>
  /// Rounded rectangle from (22, 63.4) to (42, 68.4), with corner radius 2 in both directions.
  /// </summary>
  public readonly Geometry GearWindow = new RectangleGeometry(new Rect(22.0, 63.4, 20.0, 5.0), 2.0, 2.0);
  public readonly Geometry[] Gears;
  public readonly Geometry Heart = Svg.Path("M32 56.4 C26.2 52.6 24.6 49.6 24.6 47.6 C24.6 45.5 26.2 44.1 28 44.1 C29.7 44.1 31 45.1 32 46.7 C33 45.1 34.3 44.1 36 44.1 C37.8 44.1 39.4 45.5 39.4 47.6 C39.4 49.6 37.8 52.6 32 56.4 Z");
  /// <summary>
  /// The left and right clips split at x = 32, the vertical line through the Heart path's top notch
  /// (32, 46.7) and bottom point (32, 56.4). Heart spans x 24.6 to 39.4 and y 44.1 to 56.4, so it
  /// fits inside the 20..44 by 40..60 band and each clip holds exactly one half of it.
  /// </summary>
  public readonly Geometry HeartClipL = new RectangleGeometry(new Rect(20.0, 40.0, 12.0, 20.0));
  public readonly Geometry HeartClipR = new RectangleGeometry(new Rect(32.0, 40.0, 12.0, 20.0));
  public readonly Geometry HeartShine = Svg.Path("M27.6 46.6 Q28.6 45.5 30 46.2");
  public readonly Geometry Lid = Svg.Path("M20 45.4 H44 Q45.4 45.4 45.4 46.9 V48.4 H18.6 V46.9 Q18.6 45.4 20 45.4 Z");
  public readonly Geometry ShellHi = Svg.Path("M-4.6 -4.6 C-1.6 -5.8 2.6 -6 4.6 -5");
  public static readonly Stop[] CBack =
  [
    new Stop(0.0, Svg.Rgb("#0f251b")),
    new Stop(1.0, Svg.Rgb("#06120c"))
  ];
  public static readonly Stop[] CBody =
  [
    new Stop(0.0, Svg.Rgb("#1f4434")),
    new Stop(0.6, Svg.Rgb("#0f271c")),
    new Stop(1.0, Svg.Rgb("#0b1c14"))
  ];
  public static readonly Stop[] CBrow =
  [
    new Stop(0.0, Svg.Rgb("#4c6b5d")),
    new Stop(0.45, Svg.Rgb("#1f3a2e")),
    new Stop(1.0, Svg.Rgb("#0d1d16"))
  ];
  public static readonly Stop[] CGlass =
  [
    new Stop(0.0, Svg.Rgb("#14302a")),
    new Stop(0.7, Svg.Rgb("#050e0b")),
    new Stop(1.0, Svg.Rgb("#010403"))
  ];
  public static readonly Stop[] CHBack =
  [
    new Stop(0.0, Svg.Rgb("#E9B866")),
    new Stop(1.0, Svg.Rgb("#9C6A2C"))
  ];
  public static readonly Stop[] CHeart =
  [
    new Stop(0.0, Svg.Rgb("#FFE3A8")),
    new Stop(0.45, Svg.Rgb("#FFB25B")),
    new Stop(1.0, Svg.Rgb("#FF7A6B"))
  ];
  public static readonly Stop[] CHGlow =
  [
    new Stop(0.0, Svg.Rgb("#FFB25B", 0.4)),
    new Stop(1.0, Svg.Rgb("#FFB25B", 0.0))
  ];
  public static readonly Stop[] CHLight =
  [
    new Stop(0.0, Svg.Rgb("#FFF1CF", 0.0)),
    new Stop(0.55, Svg.Rgb("#FFD58A", 0.18)),
    new Stop(1.0, Svg.Rgb("#FF9A5B", 0.75))
  ];
  public static readonly Stop[] CIris =
  [
    new Stop(0.0, Svg.Rgb("#FFD98A")),
    new Stop(0.3, Svg.Rgb("#FFB25B")),
    new Stop(0.44, Svg.Rgb("#3fd0a2")),
    new Stop(0.72, Svg.Rgb("#148066")),
    new Stop(1.0, Svg.Rgb("#06352a"))
  ];
  public static readonly Stop[] CLid =
  [
    new Stop(0.0, Svg.Rgb("#2c5a45")),
    new Stop(1.0, Svg.Rgb("#173729"))
  ];
  public static readonly Stop[] CLidU =
  [
    new Stop(0.0, Svg.Rgb("#cfdad3")),
    new Stop(0.8, Svg.Rgb("#a7b6ad")),
    new Stop(1.0, Svg.Rgb("#93a39a"))
  ];
  public static readonly Stop[] CShell =
  [
    new Stop(0.0, Svg.Rgb("#e6eee9")),
    new Stop(0.55, Svg.Rgb("#bccac2")),
    new Stop(1.0, Svg.Rgb("#7f9087"))
  ];
  /// <summary>
  /// These stops begin at offset 0.5, so under normal gradient rules the inner half keeps the first
  /// stop's color unchanged.
  /// </summary>
  public static readonly Stop[] CSun =
  [
    new Stop(0.5, Svg.Rgb("#FFB46A", 0.0)),
    new Stop(0.86, Svg.Rgb("#FFB46A", 0.14)),
    new Stop(1.0, Svg.Rgb("#FFC98A", 0.4))
  ];
  public static readonly Color Cheek = Svg.Rgb("#FF7FB0");
  public static readonly Color Hand = Svg.Rgb("#26332c");
  public static readonly Color Joint = Svg.Rgb("#2a352f");
  public static readonly Color LegC = Svg.Rgb("#1e2622");
  public static readonly Color NeckC = Svg.Rgb("#3a4640");
  public static readonly Color Sleeve = Svg.Rgb("#24302a");

  public CyviroArt()
  {
    PathRec pathRec = new PathRec();
    // Draws eighteen strokes spaced pi/9 (20 degrees) apart around the center (0.5, 0), starting
    // 0.09 rad off the axis. Each stroke runs from radius 1.95 to 3.4, and its outer end is turned
    // a further 0.05 rad, so the strokes lean slightly. For index 0 the stroke goes from about
    // (2.44, 0.18) to (3.87, 0.47).
    for (int index = 0; index < 18; index++)
    {
      double angle = index * Math.PI / 9.0 + 0.09;
      pathRec.MoveTo(0.5 + 1.95 * Math.Cos(angle), 1.95 * Math.Sin(angle));
      pathRec.LineTo(0.5 + 3.4 * Math.Cos(angle + 0.05), 3.4 * Math.Sin(angle + 0.05));
    }
    Fibers = pathRec.ToGeometry();
    // Builds one gear outline per tooth count in CyviroGeom.GearZ, in the same order, so Gears[i]
    // matches GearZ[i].
    Gears = CyviroGeom.GearZ.Select(z => GearPath(z)).ToArray();
  }

  /// <summary>
  /// Traces a gear centered at the origin as one closed polyline with four points per tooth. The
  /// radii come from module m and tooth count z: the pitch radius is m*z/2, the tip is 0.62m above
  /// it and the root is 0.75m below it. With m = 1 and z = 12 this gives pitch 6, tip 6.62 and root
  /// 5.25.
  /// </summary>
  private static Geometry GearPath(int z, double m = CyviroGeom.GearM)
  {
    double pitchRadius = m * z / 2.0;
    double tipRadius = pitchRadius + 0.62 * m;
    double rootRadius = pitchRadius - 0.75 * m;
    PathRec p = new PathRec();
    bool first = true;
    for (int index = 0; index < z; ++index)
    {
      // Tooth index sits at angle index*2pi/z, and halfPitch is half of that spacing. Root points
      // at ±0.95 halfPitch and tip points at ±0.42 give each tooth a flat top. Only a short
      // straight root segment is left between neighbours, from +0.95 to the next tooth's +1.05.
      // For z = 12 the four points lie at -14.25, -6.3, +6.3 and +14.25 degrees around each tooth.
      double toothAngle = index * 2 * Math.PI / z;
      double halfPitch = Math.PI / z;
      (double, double)[] points = new[]
      {
        (rootRadius, toothAngle - halfPitch * 0.95),
        (tipRadius, toothAngle - halfPitch * 0.42),
        (tipRadius, toothAngle + halfPitch * 0.42),
        (rootRadius, toothAngle + halfPitch * 0.95)
      };
      foreach ((double Rad, double Ang) in points)
      {
        // Each coordinate is rounded to two decimals, using Math.Round's default midpoint rule,
        // before it is recorded.
        double x = Math.Round(Rad * Math.Cos(Ang) * 100.0) / 100.0;
        double y = Math.Round(Rad * Math.Sin(Ang) * 100.0) / 100.0;
        // Only the very first point opens the figure. Every later point, across all teeth, extends
        // the same line, and Close joins the last root point back to the first.
        if (first)
        {
          p.MoveTo(x, y);
          first = false;
        }
        else
          p.LineTo(x, y);
      }
    }
    p.Close();
    return p.ToGeometry();
  }
}
