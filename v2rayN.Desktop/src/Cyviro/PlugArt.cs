using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro;

/// <summary>
/// Shapes of the plug, its house and the sockets. The home's house and plug are in scene units;
/// the carried plug and the sockets are drawn in millimetres, <see cref="Mm"/> giving scene units.
/// </summary>
public sealed class PlugArt
{
    /// <summary>Scene units per millimetre: a 80 mm socket plate is 24 units wide.</summary>
    public static double Mm(double v) => v * 0.3;

    public static readonly Color Pin = Svg.Rgb("#D9B56A");
    public static readonly Color Rim = Svg.Rgb("#8A6A2C");
    public static readonly Color Shell = Svg.Rgb("#E8EDE9");
    public static readonly Color HoleC = Svg.Rgb("#1B211E");

    // home (scene units): the little house the cord leaves from, its plug at (-68, 44)
    public readonly Geometry HomeHouse = Svg.Path("M-76 50 V30 L-68 22 L-60 30 V50 Z");
    public readonly Geometry HomeRoof = Svg.Path("M-78.5 31.5 L-68 21 L-57.5 31.5");
    public readonly Geometry HomePlugWin = Svg.Path("M-1.5 1.3 V-0.5 L0 -1.7 L1.5 -0.5 V1.3 Z");

    // the carried plug (millimetres): a house-shaped body, its roof light and window cross
    public readonly Geometry House = MmPath("M-20 22 V-8 L0 -24 L20 -8 V22 Z");
    public readonly Geometry HouseRoof = MmPath("M-16 -8.5 L0 -21 L16 -8.5");
    public readonly Geometry HouseCross = MmPath("M0 -4 V6 M-6 1 H6");

    // type B socket face and its earth hole (millimetres)
    public readonly Geometry SockB = MmPath("M-14 -17 H14 Q19 -17 19 -12 V12 Q19 17 14 17 H-14 Q-19 17 -19 12 V-12 Q-19 -17 -14 -17 Z");
    public readonly Geometry SockBEarth = MmPath("M-2.3 7.5 V4.2 A2.3 2.3 0 0 1 2.3 4.2 V7.5 Z");

    private static Geometry MmPath(string d)
    {
        var g = Svg.Path(d);
        g.Transform = new ScaleTransform(Mm(1), Mm(1));
        return g;
    }
}
