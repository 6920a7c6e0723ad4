/*
 * Draws small flags as vector shapes into a DrawingContext, picking the drawing by a string id in
 * a switch and passing every colour through an optional filter that defaults to returning the
 * colour unchanged. Coordinates sit in a 30-by-20 box. World draws the pole flags. Island draws
 * the home flag with its own variants for some ids, hands six ids to World with the same filter,
 * and falls back to its own dark starred field. The path geometries are parsed once into static
 * fields and reused on every draw.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro;

// The flag drawings — pure vector drawing.  World for the pole flags; Island for the
// home flag.  All colours pass through an optional filter.
public static class Flags
{
    private static readonly Geometry MdShield = Svg.Path(
        "M13 7.5H17V11.5Q17 13.6 15 14.5Q13 13.6 13 11.5Z");
    private static readonly Geometry KzBird = Svg.Path(
        "M9.5 14.8 Q16 11.2 22.5 14.8 Q16 13.6 9.5 14.8Z");
    private static readonly Geometry KzBar = Svg.Path("M2.4 1.5 V18.5");

    private static readonly Geometry AutoStar = Svg.Path(
        "M14 3.5 L15.7 8.3 L20.5 10 L15.7 11.7 L14 16.5 L12.3 11.7 L7.5 10 L12.3 8.3Z");
    private static readonly Geometry AutoStar2 = Svg.Path(
        "M22 3 L22.7 4.8 L24.5 5.5 L22.7 6.2 L22 8 L21.3 6.2 L19.5 5.5 L21.3 4.8Z");
    private static readonly Geometry IslKzBird = Svg.Path(
        "M9.8 12.6c2.2-.9 4.4-1 6.7.2 2.3-1.2 4.5-1.1 6.7-.2-1.9.2-3.6.9-5 2.1h-3.4c-1.4-1.2-3.1-1.9-5-2.1z");
    private static readonly Geometry IslAutoStar = Svg.Path(
        "M15 3.2l1.5 4.6 4.6 1.5-4.6 1.5L15 15.4l-1.5-4.6L8.9 9.3l4.6-1.5z");
    private static readonly Geometry IslAutoStar2 = Svg.Path("M22 3l.6 1.7 1.7.6-1.7.6L22 7.6l-.6-1.7-1.7-.6 1.7-.6z");

    private static Color Id(Color c) => c;

    public static void World(DrawingContext dc, string id, Func<Color, Color>? filter = null)
    {
        filter ??= Id;
        // Every rectangle goes through this helper so that one filter tints the whole flag alike.
        void R(double x, double y, double w, double h, Color c) => Dc.RectFill(dc, x, y, w, h, filter(c));
        var white = Colors.White;
        switch (id)
        {
            case "de": R(0, 0, 30, 6.67, Svg.Rgb("#111111")); R(0, 6.67, 30, 6.67, Svg.Rgb("#DD0000")); R(0, 13.33, 30, 6.67, Svg.Rgb("#FFCE00")); break;
            case "nl": R(0, 0, 30, 6.67, Svg.Rgb("#AE1C28")); R(0, 6.67, 30, 6.67, white); R(0, 13.33, 30, 6.67, Svg.Rgb("#21468B")); break;
            case "fi":
                R(0, 0, 30, 20, white); R(8.2, 0, 5.4, 20, Svg.Rgb("#002F6C")); R(0, 7.3, 30, 5.4, Svg.Rgb("#002F6C")); break;
            case "us":
                R(0, 0, 30, 20, white);
                // s takes 0, 2, …, 12, giving seven red stripes of height 20/13; for s = 2 the
                // stripe starts near y = 3.08 and the white base shows between them.
                for (int s = 0; s < 13; s += 2) R(0, CyviroAnim.F2(s * 20.0 / 13), 30, CyviroAnim.F2(20.0 / 13), Svg.Rgb("#B22234"));
                // The 10.77 height matches 7 × 20/13, so the canton covers exactly the top seven
                // stripes.
                R(0, 0, 12.5, 10.77, Svg.Rgb("#3C3B6E"));
                // A 4-by-5 grid of 20 dots: centres run from x 1.4 to 11.0 in steps of 2.4 and
                // from y 1.4 to 9.2 in steps of 2.6, all inside the canton.
                for (int i = 0; i < 4; i++) for (int j = 0; j < 5; j++) Dc.Circle(dc, 1.4 + j * 2.4, 1.4 + i * 2.6, 0.45, filter(white));
                break;
            case "kz":
                R(0, 0, 30, 20, Svg.Rgb("#00AFCA"));
                var gold = filter(Svg.Rgb("#FEC50C"));
                // Dashed ring of radius 5.2 around the disc, with 1.0-long dashes and 1.05-long
                // gaps.
                Dc.CircleStroke(dc, 16, 8.4, 5.2, gold, 1.6, 1, new[] { 1.0, 1.05 }, Svg.DashPhase(1.0, 1.05, 0));
                Dc.Circle(dc, 16, 8.4, 3.1, gold);
                Dc.Fill(dc, KzBird, gold);
                // Flat caps and dashes of 1.2 with gaps of 0.7 break the line at x = 2.4 into
                // separate square-ended blocks.
                Dc.Stroke(dc, KzBar, gold, 1.3, 1, PenLineCap.Flat, PenLineJoin.Miter, new[] { 1.2, 0.7 }, Svg.DashPhase(1.2, 0.7, 0)); break;
            case "fr": R(0, 0, 10, 20, Svg.Rgb("#0055A4")); R(10, 0, 10, 20, white); R(20, 0, 10, 20, Svg.Rgb("#EF4135")); break;
            case "it": R(0, 0, 10, 20, Svg.Rgb("#009246")); R(10, 0, 10, 20, white); R(20, 0, 10, 20, Svg.Rgb("#CE2B37")); break;
            case "md":
                R(0, 0, 10, 20, Svg.Rgb("#0046AE")); R(10, 0, 10, 20, Svg.Rgb("#FFD200")); R(20, 0, 10, 20, Svg.Rgb("#CC092F"));
                // The shield path spans x 13 to 17, so it sits wholly on the middle band and is
                // drawn after it.
                Dc.Fill(dc, MdShield, filter(Svg.Rgb("#B07A2A"))); break;
            case "ee": R(0, 0, 30, 6.67, Svg.Rgb("#0072CE")); R(0, 6.67, 30, 6.67, Svg.Rgb("#111111")); R(0, 13.33, 30, 6.67, white); break;
            case "lv": R(0, 0, 30, 8, Svg.Rgb("#9E3039")); R(0, 8, 30, 4, white); R(0, 12, 30, 8, Svg.Rgb("#9E3039")); break;
            case "at": R(0, 0, 30, 6.67, Svg.Rgb("#C8102E")); R(0, 6.67, 30, 6.67, white); R(0, 13.33, 30, 6.67, Svg.Rgb("#C8102E")); break;
            // Any id not listed, including a null id, ends here: a dark field with two stars, the
            // smaller one at 0.8 opacity.
            default:
                R(0, 0, 30, 20, Svg.Rgb("#0b1f17"));
                Dc.Fill(dc, AutoStar, filter(Svg.Rgb("#00FFA3")));
                Dc.Fill(dc, AutoStar2, filter(Svg.Rgb("#00FFA3")), 0.8);
                break;
        }
    }

    // 30x20 drawings for the home flag.
    public static void Island(DrawingContext dc, string id, Func<Color, Color>? filter = null)
    {
        filter ??= Id;
        // Unlike World's helper, this one takes an opacity, which defaults to 1.
        void R(double x, double y, double w, double h, Color c, double a = 1) => Dc.RectFill(dc, x, y, w, h, filter(c), a);
        var white = Colors.White;
        switch (id)
        {
            case "de": R(0, 0, 30, 6.67, Svg.Rgb("#111111")); R(0, 6.67, 30, 6.67, Svg.Rgb("#DD0000")); R(0, 13.33, 30, 6.67, Svg.Rgb("#FFCE00")); break;
            case "nl": R(0, 0, 30, 6.67, Svg.Rgb("#AE1C28")); R(0, 6.67, 30, 6.67, white); R(0, 13.33, 30, 6.67, Svg.Rgb("#21468B")); break;
            case "fi": R(0, 0, 30, 20, white); R(8, 0, 5.5, 20, Svg.Rgb("#002F6C")); R(0, 7.25, 30, 5.5, Svg.Rgb("#002F6C")); break;
            case "us":
                R(0, 0, 30, 20, white);
                // Stripe positions are used raw here, while World passes them through its own
                // rounding call.
                for (int s = 0; s < 13; s += 2) R(0, s * 20.0 / 13, 30, 20.0 / 13, Svg.Rgb("#B22234"));
                R(0, 0, 12.5, 10.77, Svg.Rgb("#3C3B6E"));
                // Odd rows shift right by 1.2, so the dots stagger; the rows step by 2.5 from y
                // 1.6.
                for (int i = 0; i < 4; i++) for (int j = 0; j < 5; j++) Dc.Circle(dc, 1.5 + j * 2.4 + (i % 2) * 1.2, 1.6 + i * 2.5, 0.55, filter(white));
                break;
            case "kz":
                R(0, 0, 30, 20, Svg.Rgb("#00AFCA"));
                var gold = filter(Svg.Rgb("#FEC50C"));
                Dc.Circle(dc, 16.5, 8.4, 3.0, gold);
                // The ring is drawn after the disc with a dash phase of 0, in place of World's
                // computed phase.
                Dc.CircleStroke(dc, 16.5, 8.4, 4.7, gold, 1.1, 1, new[] { 1.0, 1.05 }, 0);
                Dc.Fill(dc, IslKzBird, gold);
                // A solid bar at 0.9 opacity stands in for World's dashed stroke.
                R(2, 1.5, 1.6, 17, Svg.Rgb("#FEC50C"), 0.9);
                break;
            // These ids have no home variant, so they reuse the pole drawing with the same filter.
            case "fr": case "it": case "md": case "ee": case "lv": case "at":
                World(dc, id, filter); break;
            default:
                R(0, 0, 30, 20, Svg.Rgb("#0D1A14"));
                Dc.Fill(dc, IslAutoStar, filter(Svg.Rgb("#00FFA3")));
                Dc.Fill(dc, IslAutoStar2, filter(Svg.Rgb("#00FFA3")), 0.7);
                break;
        }
    }
}
