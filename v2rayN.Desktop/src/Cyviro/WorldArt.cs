/*
 * Keeps the catalogue of night scenes by id, builds each scene only on first request, and caches
 * it under a lock. It also provides the shared toolkit the country builders use. Block lists are
 * (x, width, height) triples standing on HZ, and RectP, BlocksP and GableP turn them into path
 * outlines. WindowsIn, Stars and Ripples draw seeded random layouts, so each builder must consume
 * its Rng32 in a fixed order. Rim, DrawStars, ClipOut and Blink are the per-frame painters and
 * timers. The captured lambdas call them with a drawing context, time t and the calm flag. Scene
 * space runs from x = -240 to 240, with negative y as sky and y > HZ as ground or water.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro;

/// <summary>
/// Escenas nocturnas del telón: una por país, más la de Inicio y la de Auto.
/// Convención: coordenadas del diseño con la arena en y=56 (HZ) y el origen en medio de la pieza.
/// </summary>
public static partial class WorldArt
{
    /// <summary>
    /// The shared ground line: block rectangles, gables, windows and the ground bands below are all
    /// measured from y = 56.
    /// </summary>
    public const double HZ = 56.0;
    public const double SkyReach = 1000.0;

    // ==================== catálogo del telón por país ======================

    private static IEnumerable<KeyValuePair<string, Func<WScene>>> CountryBuilders() =>
        new Dictionary<string, Func<WScene>>
        {
            ["fr"] = France, ["it"] = Italy, ["md"] = Moldova, ["ee"] = Estonia, ["lv"] = Latvia, ["at"] = Austria,
        };

    private static WScene France()
    {
        // Fixed seed. Stars, windows and ripples draw from this stream in that order, so moving a
        // call shifts every later value.
        var rnd = new Rng32(71);
        var bl = Bl(-238, 30, 34, -204, 26, 40, -174, 30, 30, -140, 24, 36, -30, 18, 24, 36, 20, 22, 96, 28, 34, 128, 26, 40,
            158, 30, 30, 192, 24, 38, 218, 22, 32);
        var st = Stars(rnd, 30, -265, -100);
        var wins = WindowsIn(bl, rnd, .5);
        var ripples = Ripples(rnd, 22, 4, 9, .15, .30); /* reflejos del Sena */
        var acc = Svg.Rgb("#FFC46B");
        var b = new SvgB();
        foreach (var s in bl)
        {
            // Each low block gets a mansard edge: walls stop 6 below the top, then bevel 3 inward.
            // For example, L = -238, w = 30, h = 34 gives walls up to y = 28 and a flat top at y =
            // 22 from x -235 to -211.
            double L = s[0], w = s[1], h = s[2];
            b.M(F1(L), HZ).L(F1(L), F1(HZ - h + 6)).L(F1(L + 3), F1(HZ - h)).L(F1(L + w - 3), F1(HZ - h))
             .L(F1(L + w), F1(HZ - h + 6)).L(F1(L + w), HZ).Z(); /* filo de mansarda en bloques bajos */
        }
        var near = b.Build();
        // Nonzero fill (F1). The quadratic between the inner feet cuts the arch between the
        // tower's legs out of the silhouette.
        var tower = Svg.Path("F1 M-96 56L-82 14L-73 -28L-65.5 -96L-62 -124L-58.5 -96L-51 -28L-42 14L-28 56H-40Q-62 18 -84 56Z");
        var decks = Svg.Path("F1 M-86 10H-38V15H-86Z M-75 -31H-49V-27H-75Z M-66 -92H-58V-89H-66Z");
        var far = BlocksP(Bl(-240, 50, 20, -180, 60, 26, -110, 40, 18, 0, 60, 24, 80, 70, 20, 170, 70, 26)).Build();
        // The clip circle sits 8 left of and 4 below the moon disk. The disk is painted only
        // through this clip geometry, so only part of it shows.
        var moonClip = WorldKit.OutCircle(-178, -176, 12);
        var moonLum = new WLum(-170, -180, 13, false, dc =>
        {
            ClipOut(dc, moonClip, () => Dc.Circle(dc, -170, -180, 13, Svg.Rgb("#FFE8D0"), .8));
        });
        return new WScene("fr",
            Svg.Rgb("#0a0618"), Svg.Rgb("#261241"), Svg.Rgb("#6b2f5c"), Svg.Rgb("#FF7A9C"), acc, Svg.Rgb("#0b0714"),
            Svg.Rgb("#FFD49A"), 1, false,
            st, (dc, t, calm) => DrawStars(dc, st, t, calm),
            far,
            Svg.Rgb("#1f1030"),
            _ => { },
            (dc, t, calm) =>
            {
                Rim(dc, near, Svg.Rgb("#0b0714"), acc);
                Rim(dc, tower, Svg.Rgb("#120a1c"), acc);
                Dc.Fill(dc, decks, acc, .55);
                Dc.Circle(dc, -62, -126, 1.8, Svg.Rgb("#FFE3A8"), Blink(t, calm));
            },
            wins,
            (dc, t, calm) =>
            {
                /* el Sena: una banda bajo el horizonte y reflejos que tiemblan despacito */
                Dc.RectFill(dc, -240, HZ, 480, 40, Svg.Rgb("#1c0f2e"), .7);
                // Shimmer factor between 0.5 and 1. It repeats every 2π/1.3 ≈ 4.8 units of t and
                // is held at 1 in calm mode.
                double a = calm ? 1 : .75 + .25 * Math.Sin(t * 1.3);
                foreach (var r in ripples)
                    Dc.Line(dc, r.X, r.Y, r.X + r.W, r.Y, Svg.Rgb("#FFC46B"), 1, r.O * a, PenLineCap.Round);
            },
            true, moonLum);
    }

    private static WScene Italy()
    {
        var rnd = new Rng32(79);
        /* Roma: la cúpula, el Coliseo con sus arquerías y los cipreses */
        var bl = Bl(-238, 28, 26, -206, 24, 32, -178, 26, 22, -36, 16, 20, 36, 18, 18, 226, 14, 24);
        var st = Stars(rnd, 18, -265, -140);
        var wins = WindowsIn(bl, rnd, .45);
        var acc = Svg.Rgb("#FFB86B");
        Geometry dome = Svg.Path("F1 M-112 56V18H-48V56Z M-106 18a26 26 0 0 1 52 0Z M-83 -8V-16H-77V-8Z M-81.2 -16V-24H-78.8V-16Z");
        Geometry colosseum = Svg.Path("F1 M104 56V6Q160 -2 216 6V56Z");
        var sb = BlocksP(bl);
        // Each cypress is two quadratic sides meeting at the tip, 8 wide at the base and bulging
        // to ±6 at 60% of its height.
        foreach (var (x, h) in new[] { (-150.0, 44.0), (-136.0, 34.0), (70.0, 38.0), (84.0, 30.0), (236.0, 34.0) })
            sb.M(x - 4, HZ).Q(x - 6, HZ - h * .6, x, HZ - h).Q(x + 6, HZ - h * .6, x + 4, HZ).Z();
        var near = sb.Build();
        var haze = Svg.Path("F1 M-240 56V30Q-160 14 -80 28T80 22T240 30V56Z"); /* horizonte cálido */
        var sun = new[] { new Stop(0, Svg.Rgb("#FFB25B", .4)), new Stop(1, Svg.Rgb("#FFB25B", 0)) };
        var sunLum = new WLum(160, -120, 40, true, dc =>
        {
            Dc.Circle(dc, 160, -120, 40, WorldKit.RadAt(160, -120, 40, 40, sun, 1));
            Dc.Circle(dc, 160, -120, 16, Svg.Rgb("#FFC977"), .85);
        }) { Body = 16 };
        return new WScene("it",
            Svg.Rgb("#0d0714"), Svg.Rgb("#3a1a2a"), Svg.Rgb("#8a4a2a"), Svg.Rgb("#FF9A4A"), acc, Svg.Rgb("#120a0c"),
            Svg.Rgb("#FFD08A"), 1, false,
            st, (dc, t, calm) => DrawStars(dc, st, t, calm), haze, Svg.Rgb("#2a1418"), _ => { },
            (dc, _, _) =>
            {
                Rim(dc, near, Svg.Rgb("#120a0c"), acc);
                Rim(dc, dome, Svg.Rgb("#160c10"), acc);
                Rim(dc, colosseum, Svg.Rgb("#1a0e0e"), acc);
                /* las arquerías del Coliseo */
                for (int row = 0; row < 3; row++)
                {
                    // Three arcade rows at y = 42, 27 and 12, each with arches at x = 110..200 (11
                    // arches). Opacity fades 0.55, 0.43, 0.31 going up.
                    double yy = 42 - row * 15;
                    for (double x = 110; x < 208; x += 9)
                        Dc.RoundRect(dc, x, yy, 5, 9, 2.4, Svg.Rgb("#FFB25B"), .55 - row * 0.12);
                }
            },
            wins, Nothing, false, sunLum);
    }

    private static WScene Moldova()
    {
        var rnd = new Rng32(83);
        /* casas bajas, el arco de triunfo y un campanario */
        var bl = Bl(
            -238, 30, 30, -204, 28, 22, -176, 24, 34, -30, 16, 18, 36, 16, 20, 96, 26, 28, 126, 30, 36, 160, 24, 24,
            188, 30, 32, 220, 20, 26);
        var st = Stars(rnd, 40, -265, -40);
        var wins = WindowsIn(bl, rnd, .45);
        var acc = Svg.Rgb("#FFD34A");
        var arch = Svg.Path("F1 M-104 56V8H-40V56H-58V34Q-72 20 -86 34V56Z M-108 8H-36V0H-108Z M-96 0H-48V-8H-96Z");
        var near = BlocksP(bl).Add("M-140 56V-6H-124V56Z M-142 -6H-122V-10H-142Z M-138 -10V-30H-126V-10Z M-139 -30L-132 -44L-125 -30Z").Build();
        var mountains = Svg.Path("F1 M-240 56V34Q-180 22 -120 32T0 28T120 26T240 32V56Z");
        var moonClip = WorldKit.OutCircle(158, -186, 12.5);
        var moonLum = new WLum(150, -182, 14, false, dc =>
        {
            ClipOut(dc, moonClip, () => Dc.Circle(dc, 150, -182, 14, Svg.Rgb("#FFF1C8"), .8));
        });
        return new WScene("md",
            Svg.Rgb("#050a1c"), Svg.Rgb("#14204a"), Svg.Rgb("#3a3a6a"), Svg.Rgb("#FFC63A"), acc, Svg.Rgb("#070a16"),
            Svg.Rgb("#FFD08A"), 1, false,
            st, (dc, t, calm) => DrawStars(dc, st, t, calm), mountains, Svg.Rgb("#151a38"), _ => { },
            (dc, _, _) =>
            {
                Rim(dc, near, Svg.Rgb("#070a16"), acc);
                Rim(dc, arch, Svg.Rgb("#0c0f1e"), acc);
                // Two dark pillars drawn over the arch body at x -100 and -50, reaching from just
                // under the lintel to the ground.
                foreach (double px in new double[] { -100, -50 })
                    Dc.RectFill(dc, px, 10, 4, 44, Svg.Rgb("#262a44"), .9);
            },
            wins,
            (dc, _, _) =>
            {
                /* la campiña: una banda bajo el horizonte con surcos verdes */
                Dc.RectFill(dc, -240, HZ, 480, 30, Svg.Rgb("#16203a"), .6);
                // Six furrows at y = 60..85, 5 apart, fading from 0.35 to 0.15 opacity.
                for (int k = 0; k < 6; k++)
                    Dc.Line(dc, -240, 60 + k * 5, 240, 60 + k * 5, Svg.Rgb("#3d6a3a"), 1, .35 - k * 0.04, PenLineCap.Round);
            },
            false, moonLum);
    }

    private static WScene Estonia()
    {
        var rnd = new Rng32(89);
        var bl = Bl(
            /* tejados a dos aguas de punta afilada y la aguja de San Olaf */
            -238, 26, 28, -208, 22, 34, -182, 26, 24,
            -34, 16, 20, 36, 18, 22,
            150, 24, 30, 178, 26, 24, 208, 30, 32);
        var st = Stars(rnd, 44, -265, -40);
        var wins = WindowsIn(bl, rnd, .5);
        var ripples = Ripples(rnd, 20, 4, 10, .12, .30); /* reflejos en la bahía */
        var acc = Svg.Rgb("#9FD0FF");
        var olaf = Svg.Path("F1 M-96 56V-4H-80V56Z M-97 -4L-88 -112L-79 -4Z");
        // The blocks plus three towers with pointed roofs, all in one near silhouette.
        var near = BlocksP(bl).Add("M-140 56V8H-122V56Z M-142 8L-131 -10L-120 8Z M96 56V14H112V56Z M94 14L104 -2L114 14Z M122 56V22H136V56Z M120 22L129 8L138 22Z").Build();
        var hills = BlocksP(Bl(-240, 40, 18, -170, 50, 24, -60, 50, 16, 40, 60, 22, 140, 100, 18)).Build();
        var moonClip = WorldKit.OutCircle(-158, -190, 12);
        var moonLum = new WLum(-150, -186, 13.5, false, dc =>
        {
            ClipOut(dc, moonClip, () => Dc.Circle(dc, -150, -186, 13.5, Svg.Rgb("#EAF4FF"), .8));
        });
        return new WScene("ee",
            Svg.Rgb("#030a18"), Svg.Rgb("#0b2440"), Svg.Rgb("#2b5a7a"), Svg.Rgb("#9AD4FF"), acc, Svg.Rgb("#050c16"),
            Svg.Rgb("#FFE3B0"), 1, true,
            st, (dc, t, calm) => DrawStars(dc, st, t, calm), hills, Svg.Rgb("#0e2238"), _ => { },
            (dc, t, calm) =>
            {
                Rim(dc, near, Svg.Rgb("#050c16"), acc);
                Rim(dc, olaf, Svg.Rgb("#08121e"), acc);
                // Beacon just above the spire tip at y = -112.
                Dc.Circle(dc, -88, -114, 1.8, Svg.Rgb("#FF4A4A"), Blink(t, calm));
            },
            wins,
            (dc, t, calm) =>
            {
                /* el mar: una banda bajo el horizonte y reflejos que tiemblan */
                Dc.RectFill(dc, -240, HZ, 480, 40, Svg.Rgb("#0c2036"), .7);
                double a = calm ? 1 : .75 + .25 * Math.Sin(t * 1.3);
                foreach (var r in ripples)
                    Dc.Line(dc, r.X, r.Y, r.X + r.W, r.Y, Svg.Rgb("#CFE6FF"), 1, r.O * a, PenLineCap.Round);
            },
            true, moonLum);
    }

    private static WScene Latvia()
    {
        var rnd = new Rng32(97);
        var houseXs = new[] { -238, -222, -206, -190, -174, -158, -142, -126, -110, -94, -78, -40, 34, 150, 166, 182, 198, 214, 228 };
        // Each house is (x, width, height). The last one, at 228, is narrowed to 12 so it ends at
        // the scene edge x = 240. Heights cycle 26, 31, 36, 41 because i·5 mod 4 equals i mod 4.
        var hs = houseXs.Select((x, i) => new[] { x, x == 228 ? 12.0 : 15.0, 26 + (i * 5 % 4) * 5.0 }).ToList();
        var st = Stars(rnd, 24, -265, -100);
        // Windows are laid out in a block 8 shorter than the house, which keeps them below the
        // stepped gable.
        var wins = WindowsIn(hs.Select(h => new[] { h[0], h[1], h[2] - 8 }), rnd, .5);
        var ripples = Ripples(rnd, 24, 4, 10, .15, .30); /* reflejos del Daugava */
        var acc = Svg.Rgb("#FF9A7A");
        var rig = new SvgB();
        foreach (var h in hs)
            GableP(h[0], h[1], h[2], rig);
        var near = rig.Build();
        Geometry peter = Svg.Path("F1 M98 56V-2H118V56Z M96 -2H120V-8H96Z M100 -8V-26H116V-8Z M101 -26L108 -40L115 -26Z M105 -40V-52H111V-40Z M106 -52L108 -104L110 -52Z");
        var houses = new SvgB();
        // The back row is shifted 7 right and is 13 wide. Its heights cycle 16, 28, 24, 20 because
        // i·3 mod 4 runs 0, 3, 2, 1.
        for (int i = 0; i < houseXs.Length; i++)
            GableP(houseXs[i] + 7, 13, 16 + (i * 3 % 4) * 4.0, houses);
        var miniSilhouettes = houses.Build();
        var moonClip = WorldKit.OutCircle(164, -186, 12);
        var moonLum = new WLum(156, -182, 13.5, false, dc =>
        {
            ClipOut(dc, moonClip, () => Dc.Circle(dc, 156, -182, 13.5, Svg.Rgb("#FFE6D8"), .8));
        });
        return new WScene("lv",
            Svg.Rgb("#0a0510"), Svg.Rgb("#2a0f1e"), Svg.Rgb("#6a2433"), Svg.Rgb("#FF6A5A"), acc, Svg.Rgb("#0c0710"),
            Svg.Rgb("#FFD2A0"), 1, true,
            st, (dc, t, calm) => DrawStars(dc, st, t, calm), miniSilhouettes, Svg.Rgb("#24101c"), _ => { },
            (dc, _, _) =>
            {
                Rim(dc, near, Svg.Rgb("#0c0710"), acc);
                Rim(dc, peter, Svg.Rgb("#120a12"), acc);
                // Fixed gold lamp just below the spire tip at y = -104. Unlike the other beacons,
                // it does not use Blink.
                Dc.Circle(dc, 108, -106, 2, Svg.Rgb("#FFC46B"), 1);
            },
            wins,
            (dc, t, calm) =>
            {
                /* el Daugava: una banda bajo el horizonte y reflejos que tiemblan */
                Dc.RectFill(dc, -240, HZ, 480, 40, Svg.Rgb("#24101e"), .7);
                double a = calm ? 1 : .75 + .25 * Math.Sin(t * 1.3);
                foreach (var r in ripples)
                    Dc.Line(dc, r.X, r.Y, r.X + r.W, r.Y, Svg.Rgb("#FFC9A0"), 1, r.O * a, PenLineCap.Round);
            },
            true, moonLum);
    }

    private static WScene Austria()
    {
        var rnd = new Rng32(101);
        /* Viena: la catedral de San Esteban y la noria del Prater girando despacio */
        var bl = Bl(-238, 30, 32, -204, 26, 40, -176, 30, 28, -36, 16, 22, 36, 18, 20, 92, 22, 26, 200, 24, 34, 226, 14, 26);
        var st = Stars(rnd, 34, -265, -40);
        var wins = WindowsIn(bl, rnd, .48);
        var acc = Svg.Rgb("#F5D27A");
        var stephan = Svg.Path("F1 M-132 56V10H-70V56Z M-134 10L-101 -8L-68 10Z M-96 -8V-24H-84V-8Z M-97 -24L-90 -108L-83 -24Z");
        var near = BlocksP(bl).Build();
        var wheelStand = Svg.Path("M138 56L152 -2L166 56 M144 56L152 6L160 56");
        var sp = new SvgB();
        // Eight spokes every 45°, drawn around the origin so the hub transform below can place and
        // rotate them.
        for (int i = 0; i < 8; i++)
        {
            double a = i * Math.PI / 4;
            sp.M(0, 0).L(34 * Math.Cos(a), 34 * Math.Sin(a));
        }
        var spokes = sp.Build();
        var steppe = BlocksP(Bl(-240, 50, 22, -170, 40, 28, -60, 60, 18, 30, 50, 24, 170, 70, 22)).Build();
        var moonClip = WorldKit.OutRect(158, -200, 178, -170);
        var moonLum = new WLum(158, -185, 13, false, dc =>
        {
            ClipOut(dc, moonClip, () => Dc.Circle(dc, 158, -185, 13, Svg.Rgb("#FFF0D6"), .8));
        });
        return new WScene("at",
            Svg.Rgb("#08061a"), Svg.Rgb("#1f1640"), Svg.Rgb("#4a2f5a"), Svg.Rgb("#FFB0C8"), acc, Svg.Rgb("#0a0814"),
            Svg.Rgb("#FFE0A0"), 1, false,
            st, (dc, t, calm) => DrawStars(dc, st, t, calm), steppe, Svg.Rgb("#1a1230"), _ => { },
            (dc, t, calm) =>
            {
                Rim(dc, near, Svg.Rgb("#0a0814"), acc);
                Rim(dc, stephan, Svg.Rgb("#100c1a"), acc);
                Dc.Stroke(dc, wheelStand, acc, 1.2, .8, PenLineCap.Round, PenLineJoin.Miter);
                // Move to the hub at (152, -4), then rotate by 6° per unit of t. A full turn takes
                // 60 units, and calm mode freezes the wheel at 0°.
                using (dc.PushTransform(Mx.Chain(Mx.T(152, -4), Mx.R(calm ? 0 : t * 6 % 360))))
                {
                    Dc.CircleStroke(dc, 0, 0, 34, acc, 1.2, .85);
                    Dc.Stroke(dc, spokes, acc, .6, .6, PenLineCap.Flat, PenLineJoin.Miter);
                    for (int i = 0; i < 8; i++)
                    {
                        double a = i * Math.PI / 4;
                        // Each gondola is a 4.8 × 4 box centred on the rim point. It is drawn
                        // inside the rotated frame, so it turns with the wheel.
                        Dc.RoundRect(dc, 34 * Math.Cos(a) - 2.4, 34 * Math.Sin(a) - 2, 4.8, 4, 1, Svg.Rgb("#FFD38A"), .85);
                    }
                }
                // Hub cap drawn after the transform is popped, at the same centre.
                Dc.Circle(dc, 152, -4, 2.4, acc, 1);
            },
            wins, Nothing, false, moonLum);
    }

    // ==================== caché de mundos =====================================

    public static IReadOnlyCollection<string> Ids => Builders.Keys;

    /// <summary>Mundo por id, construido la primera vez que se pide (caché estático bajo cerrojo: los mundos son inmutables).</summary>
    public static WScene Scene(string id)
    {
        // The whole lookup and build runs under Gate, so concurrent first requests build a scene
        // only once.
        lock (Gate)
        {
            // A hit here also covers unknown ids aliased on an earlier call.
            if (Built.TryGetValue(id, out var s))
                return s;
            // Any id without a builder falls back to "auto".
            var key = Builders.ContainsKey(id) ? id : "auto";
            if (!Built.TryGetValue(key, out var sc))
            {
                // If the builder throws, nothing is cached and the exception reaches the caller.
                // The next request tries again.
                sc = Builders[key]();
                Built[key] = sc;
            }
            // The scene is also stored under the requested id. For example, Scene("xx") builds
            // "auto" once and stores the same instance under both "auto" and "xx".
            Built[id] = sc;
            return sc;
        }
    }

    /// <summary>
    /// Counts cached ids, including aliases of unknown ids pointing at the "auto" scene, so it can
    /// exceed the number of distinct scenes.
    /// </summary>
    public static int BuiltCount { get { lock (Gate) return Built.Count; } }

    public static bool IsBuilt(string id) { lock (Gate) return Built.ContainsKey(id); }

    /// <summary>
    /// Merges the core scenes with the country list. ToDictionary throws on a repeated key, so an
    /// id must appear in only one of the two lists, or type initialization fails.
    /// </summary>
    private static Dictionary<string, Func<WScene>> BuildersAll() =>
        new Dictionary<string, Func<WScene>>
        {
            ["home"] = Home, ["auto"] = Auto, ["de"] = Germany, ["nl"] = Netherlands,
            ["fi"] = Finland, ["us"] = Usa, ["kz"] = Kazakhstan,
        }
        .Concat(CountryBuilders()).ToDictionary(kv => kv.Key, kv => kv.Value);

    public static readonly Color GroundEnd = Svg.Rgb("#04150f");

    /// <summary>Constructores por id; cada mundo se construye a demanda.</summary>
    private static readonly Dictionary<string, Func<WScene>> Builders = BuildersAll();
    /// <summary>
    /// Id to built scene, read and written only under Gate.
    /// </summary>
    private static readonly Dictionary<string, WScene> Built = new();
    private static readonly object Gate = new();
    /// <summary>
    /// Shared empty layer for scenes that have nothing to paint in a slot.
    /// </summary>
    private static readonly WLayer Nothing = (_, _, _) => { };

    // ==================== primitivas de la escena =============================

    public static double F1(double n) => CyviroAnim.F1(n);

    /// <summary>Rectángulo (x, w, h) apoyado en y0.</summary>
    public static void RectP(double x, double w, double h, SvgB p, double y0 = HZ)
        => p.M(F1(x), F1(y0)).L(F1(x), F1(y0 - h)).L(F1(x + w), F1(y0 - h)).L(F1(x + w), F1(y0)).Z();

    /// <summary>Rectángulos (x0, w, h) sobre el horizonte, en un mismo trazado.</summary>
    public static SvgB BlocksP(IEnumerable<double[]> bl)
    {
        // All blocks go into one path builder. The caller can keep appending (Add, M/L) before
        // Build, which the builders do for towers and antennas.
        var b = new SvgB();
        foreach (var s in bl) RectP(s[0], s[1], s[2], b, HZ);
        return b;
    }

    /// <summary>Casa con hastial escalonado.</summary>
    public static void GableP(double x, double w, double h, SvgB p)
    {
        // Stepped gable: two 2-wide steps inward at ty + 9 and ty + 5, then a flat crest at ty +
        // 1. For example, x = 0, w = 15, h = 30 gives ty = 26 and a crest from x = 4 to 11 at y =
        // 27. Widths under 8 make the steps cross.
        double ty = HZ - h;
        p.M(F1(x), HZ).L(F1(x), F1(ty + 9)).L(F1(x + 2), F1(ty + 9)).L(F1(x + 2), F1(ty + 5))
         .L(F1(x + 4), F1(ty + 5)).L(F1(x + 4), F1(ty + 1)).L(F1(x + w - 4), F1(ty + 1)).L(F1(x + w - 4), F1(ty + 5))
         .L(F1(x + w - 2), F1(ty + 5)).L(F1(x + w - 2), F1(ty + 9)).L(F1(x + w), F1(ty + 9)).L(F1(x + w), HZ).Z();
    }

    /// <summary>Ventanas encendidas al azar en cada bloque, cada una con un tono de 0 a 5.</summary>
    public static List<WWin> WindowsIn(IEnumerable<double[]> bl, Rng32 rnd, double dens, double wy = 3.2)
    {
        var lst = new List<WWin>();
        foreach (var s in bl)
        {
            double x = s[0], w = s[1], h = s[2];
            // An optional fourth element in a block overrides the shared density for that block.
            double den = s.Length > 3 ? s[3] : dens;
            // Windows sit on a 5.2 × 6.6 grid. For example, w = 30, h = 34 gives 5 columns and 4
            // rows. Blocks narrower than 8.2 or shorter than 12.6 get none.
            int cols = (int)Math.Floor((w - 3) / 5.2), rows = (int)Math.Floor((h - 6) / 6.6);
            // Centres the grid in the block. For the example above, sx = x + (30 − 26)/2 + 1.3 = x
            // + 3.3.
            double sx = x + (w - cols * 5.2) / 2 + 1.3;
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    if (rnd.Next() <= den)
                    {
                        double tone = rnd.Next();
                        // Row r = 0 lands at y = 51 − 6.6 + 1.2 = 45.6, and each higher row is 6.6
                        // further up. The tone floor(tone × 6) is capped at 5, so a draw of
                        // exactly 1 still yields 5.
                        lst.Add(new WWin(F1(sx + c * 5.2), F1((HZ - 5) - (r + 1) * 6.6 + 1.2), 2.4, wy,
                            Math.Min(5, (int)Math.Floor(tone * 6))));
                    }
        }
        return lst;
    }

    public static List<WStar> Stars(Rng32 rnd, int n, double y0 = -265, double y1 = -40)
    {
        var lst = new List<WStar>(n);
        for (int i = 0; i < n; i++)
        {
            // x spans the full width. y is spread between y0 and y1, where y0 is the higher edge
            // of the band.
            double x = -240 + rnd.Next() * 480;
            double y = y0 + rnd.Next() * (y1 - y0);
            double d = rnd.Next();
            // Multiplying two draws biases radii toward the small end of 0.5..1.9.
            double r = .5 + d * rnd.Next() * 1.4;
            double o = .25 + rnd.Next() * .6;
            // About 18% of stars twinkle. Only those draw a phase, so a star uses six or seven
            // values from the stream.
            bool g = rnd.Next() < .18;
            double ph = g ? rnd.Next() * 6.28 : 0;
            lst.Add(new WStar(F1(x), F1(y), CyviroAnim.F2(r), CyviroAnim.F2(o), g, CyviroAnim.F2(ph)));
        }
        return lst;
    }

    /// <summary>Reflejos en el agua, justo bajo el horizonte.</summary>
    public static List<WRipple> Ripples(Rng32 r, int n, double w0, double wk, double o0, double ok)
    {
        var lst = new List<WRipple>(n);
        for (int i = 0; i < n; i++)
        {
            // Ripples lie at x -236..234 and y 60..90, just below HZ, with width w0..w0 + wk.
            double x = F1(-236 + r.Next() * 470), y = F1(60 + r.Next() * 30), w = F1(w0 + r.Next() * wk);
            double o = CyviroAnim.F2(o0 + r.Next() * ok);
            lst.Add(new WRipple(x, y, w, o));
        }
        return lst;
    }

    /// <summary>Las estrellas del cielo: las que titilan lo hacen con su fase propia, salvo en modo calmo.</summary>
    public static void DrawStars(DrawingContext dc, IReadOnlyList<WStar> st, double t, bool calm)
    {
        foreach (var s in st)
        {
            // The twinkle factor runs 0.1..1 around each star's base opacity. The clamp keeps the
            // final value inside 0..1.
            double o = s.Twinkle && !calm ? s.O * (.55 + .45 * Math.Sin(t * 1.6 + s.Ph)) : s.O;
            Dc.Circle(dc, s.X, s.Y, s.R, Colors.White, CyviroMath.Clamp(o, 0, 1));
        }
    }

    /// <summary>Silueta con halo: trazo ancho y tenue, relleno y borde.</summary>
    public static void Rim(DrawingContext dc, Geometry d, Color fill, Color acc, double w = 1.1)
    {
        // Three passes in order: a faint halo stroke 4.2 times the width, the fill, then a thin
        // bright outline. Filling after the halo hides its inner half, so the glow shows only
        // outside the shape.
        Dc.Stroke(dc, d, acc, w * 4.2, .13, PenLineCap.Flat, PenLineJoin.Round);
        Dc.Fill(dc, d, fill, 1);
        Dc.Stroke(dc, d, acc, w, .8, PenLineCap.Flat, PenLineJoin.Round);
    }

    /// <summary>Pinta el bloque recortado por la geometría dada.</summary>
    public static void ClipOut(DrawingContext dc, Geometry outside, System.Action block)
    {
        // The using declaration pops the clip when the method exits, including when block throws.
        using var g = SafeScope.Clip(dc, outside);
        block();
    }

    /// <summary>Parpadeo de luces de situación: baja a 0.2 en parte de cada ciclo de unos 1.1 s; fijas en modo calmo.</summary>
    public static double Blink(double t, bool calm) => !calm && !(t * .9 % 1.0 < .45) ? 0.2 : 1.0;

    private static List<double[]> Bl(params double[] v)
    {
        var l = new List<double[]>();
        // Values are taken in complete triples; one or two leftover values are ignored. For
        // example, 7 values give 2 blocks.
        for (int i = 0; i + 2 < v.Length; i += 3)
            l.Add(new[] { v[i], v[i + 1], v[i + 2] });
        return l;
    }

    // ==================== constructores de mundos =============================

    /// <summary>Mundo de Inicio: ciudad en penumbra verde, pocas ventanas y la luna.</summary>
    private static WScene Home()
    {
        var rnd = new Rng32(7);
        var bl = Bl(-238, 50, 34, -184, 40, 24, -140, 46, 46, -90, 30, 30, -56, 36, 38, -16, 40, 30, 28, 34, 42, 66, 44, 26, 114, 30, 50,
            148, 46, 34, 198, 44, 24);
        var st = Stars(rnd, 46, -265, -40);
        // Two open M/L segments added after the blocks act as antennas. Having no Z, they show
        // only in the strokes of Rim.
        var near = BlocksP(bl).M(-120, 10).L(-120, -2).M(128, 6).L(128, -6).Build();
        var wins = WindowsIn(bl, rnd, .22);
        var acc = Svg.Rgb("#5E8070");
        var moonClip = WorldKit.OutCircle(-143, -187, 13.5);
        var moonLum = new WLum(-150, -182, 15, false, dc =>
        {
            ClipOut(dc, moonClip, () => Dc.Circle(dc, -150, -182, 15, Svg.Rgb("#E8F5EC"), .75));
        });
        return new WScene("home",
            Svg.Rgb("#020906"), Svg.Rgb("#03120d"), Svg.Rgb("#0a2219"), Svg.Rgb("#2a5a46"), acc,
            Svg.Rgb("#030b08"), Svg.Rgb("#FFB25B"),
            0, false,
            st, (dc, t, calm) => DrawStars(dc, st, t, calm),
            null, null, _ => { },
            (dc, _, _) => Rim(dc, near, Svg.Rgb("#030b08"), acc, .9),
            wins, Nothing, false, moonLum);
    }

    /// <summary>Mundo de Auto: un globo de meridianos y paralelos que asoma sobre el horizonte.</summary>
    private static WScene Auto()
    {
        var rnd = new Rng32(11);
        var bl = Bl(-238, 30, 70, -204, 26, 98, -174, 32, 62, -126, 26, 84, -88, 22, 62, -62, 20, 40, 38, 20, 44,
            92, 24, 92, 124, 22, 70, 150, 30, 76, 186, 24, 112, 214, 26, 64);
        var st = Stars(rnd, 30, -265, -40);
        var wins = WindowsIn(bl, rnd, .42);
        var acc = Svg.Rgb("#00FFA3");
        Geometry ground = BlocksP(Bl(-230, 40, 40, -150, 34, 52, -40, 30, 36, 60, 40, 46, 170, 44, 38)).Build();
        var near = BlocksP(bl).Build();
        // The clip covers only the sky above HZ, so the lower half of the globe centred on the
        // horizon is hidden.
        var clip = WorldKit.RectG(-240, -270, 240, HZ);
        return new WScene("auto",
            Svg.Rgb("#010d0a"), Svg.Rgb("#02261d"), Svg.Rgb("#064b3b"), Svg.Rgb("#00FFA3"), acc, Svg.Rgb("#02100b"),
            Svg.Rgb("#A8FFE0"), 1, false,
            st,
            (dc, t, calm) =>
            {
                DrawStars(dc, st, t, calm);
                using (SafeScope.Clip(dc, clip))
                {
                    // The same circle is stroked twice, once wide and faint, then thin and
                    // stronger, to give a glow.
                    Dc.CircleStroke(dc, 0, HZ, 132, acc, 7, .08);
                    Dc.CircleStroke(dc, 0, HZ, 132, acc, 1.3, .6);
                    foreach (double rr in new double[] { 44, 88 })
                        WorldKit.OvalStroke(dc, 0, HZ, rr, 132, acc, 0.9, .32);
                    foreach (double x in new double[] { 44, 88 }) /* paralelos */
                    {
                        // A parallel at height x above the centre spans half the chord of a circle
                        // of radius 132: x = 44 gives ±124.45, and x = 88 gives ±98.39.
                        double dx = Math.Sqrt(132 * 132 - x * x);
                        Dc.Line(dc, -dx, HZ - x, dx, HZ - x, acc, 0.9, .32, PenLineCap.Flat);
                    }
                    // Central meridian from the centre up to the top of the circle, HZ − 132 =
                    // -76.
                    Dc.Line(dc, 0, HZ, 0, -76, acc, 0.9, .32, PenLineCap.Flat);
                }
            },
            ground, Svg.Rgb("#03231a"), _ => { },
            (dc, _, _) => Rim(dc, near, Svg.Rgb("#02100b"), acc),
            wins,
            (dc, _, _) => Dc.Line(dc, -240, HZ, 240, HZ, acc, 1, .5, PenLineCap.Flat),
            false, null);
    }

    /// <summary>Alemania: la Puerta de Brandeburgo y la torre de televisión con su luz de situación.</summary>
    private static WScene Germany()
    {
        var rnd = new Rng32(23);
        var bl = Bl(-238, 34, 44, -200, 30, 30, -168, 36, 52, -128, 24, 34, -100, 22, 26, -46, 18, 22,
            36, 22, 20, 92, 26, 30, 222, 22, 36);
        var st = Stars(rnd, 34, -265, -40);
        var wins = WindowsIn(bl, rnd, .45);
        var acc = Svg.Rgb("#FFC24A");
        var gate = Svg.Path("F1 M146 56V26H214V56Z M144 26H216V18H144Z M166 18H194V10H166Z M176 10H184V3H176Z"); /* puerta y tejado */
        // The TV tower is a tapered shaft, a sphere drawn as two arcs, a mast and a collar, all
        // merged into the near silhouette.
        var near = BlocksP(bl).Add("M-66 56L-63.4 -30H-60.6L-58 56Z M-72 -41a10 10 0 1 0 20 0a10 10 0 1 0 -20 0Z M-63.1 -50V-80H-60.9V-50Z M-66 -30h8v3h-8Z").Build(); /* la torre de televisión */
        var spire = BlocksP(Bl(-240, 60, 26, -170, 50, 34, -100, 70, 20, -20, 60, 28, 50, 54, 24, 110, 34, 36)).Add("M108 20a16 14 0 0 1 32 0Z").Build();
        var moonClip = WorldKit.OutRect(152, -205, 172, -175);
        var moonLum = new WLum(152, -190, 13, false, dc =>
        {
            ClipOut(dc, moonClip, () => Dc.Circle(dc, 152, -190, 13, Svg.Rgb("#FFE9C2"), .8));
        });
        return new WScene("de",
            Svg.Rgb("#06051a"), Svg.Rgb("#1b0f30"), Svg.Rgb("#55263a"), Svg.Rgb("#FF9A3C"), acc, Svg.Rgb("#0a0711"),
            Svg.Rgb("#FFD08A"), 1, false,
            st, (dc, t, calm) => DrawStars(dc, st, t, calm), spire, Svg.Rgb("#1d1024"), _ => { },
            (dc, t, calm) =>
            {
                Rim(dc, near, Svg.Rgb("#0a0711"), acc);
                Rim(dc, gate, Svg.Rgb("#0a0711"), acc);
                // Six dark columns drawn over the gate body, between its lintel at y = 26 and the
                // ground.
                foreach (double bx in new double[] { 149, 160, 171, 185, 196, 207 })
                    Dc.RectFill(dc, bx, 26, 4, 30, Svg.Rgb("#2b1a2a"), .9);
                // Beacon just above the mast top at y = -80.
                Dc.Circle(dc, -62, -82, 1.9, Svg.Rgb("#FF4A4A"), Blink(t, calm));
            },
            wins, Nothing, false, moonLum);
    }

    /// <summary>Países Bajos: casas de canal, un molino de cuatro aspas que gira y el agua del canal.</summary>
    private static WScene Netherlands()
    {
        var rnd = new Rng32(31);
        var houseXs = new[] { -238, -222, -206, -190, -174, -158, -142, -126, -110, -94, -78, -62, -46, 34, 150, 166, 182, 198, 214, 228 };
        // Heights cycle 30, 38, 46, 34, 42 because i·7 mod 5 runs 0, 2, 4, 1, 3. The last house is
        // narrowed to 12 so it ends at x = 240.
        var hs = houseXs.Select((x, i) => new[] { x, x == 228 ? 12.0 : 15.0, 30 + (i * 7 % 5) * 4.0 }).ToList();
        var st = Stars(rnd, 22, -265, -90);
        var wins = WindowsIn(hs.Select(h => new[] { h[0], h[1], h[2] - 8 }), rnd, .55);
        var ripples = Ripples(rnd, 26, 4, 10, .15, .35);
        var acc = Svg.Rgb("#FF9B3D");
        var houses = new SvgB();
        // Back-row gables, 13 wide and shifted 7 right, with heights 18..30. They serve as the far
        // silhouette.
        for (int i = 0; i < houseXs.Length; i++) GableP(houseXs[i] + 7, 13, 18 + (i * 3 % 4) * 4.0, houses);
        Geometry sil = houses.Build();
        var nearSil = new SvgB();
        foreach (var h in hs) GableP(h[0], h[1], h[2], nearSil);
        // The mill tower and cap are added to the near houses, with the top of the tower just
        // below the hub at y = -1.
        Geometry near = nearSil.Add("M50 56L56 4H68L74 56Z M53 4L62 -7L71 4Z").Build();
        // A blade points up from the origin with its lattice frame on one side. The rotations
        // below therefore turn it about the hub.
        Geometry blade = Svg.Path("M-1.6 0V-36H1.6V0Z"), bladeFrame = Svg.Path("M1.6 -10H8V-34H1.6"), bladeBars = Svg.Path("M1.6 -16H8 M1.6 -22H8 M1.6 -28H8");
        var moonClip = WorldKit.OutCircle(165, -183, 12.5);
        var moonLum = new WLum(158, -178, 14, false, dc =>
        {
            ClipOut(dc, moonClip, () => Dc.Circle(dc, 158, -178, 14, Svg.Rgb("#FFE7C8"), .8));
        });
        return new WScene("nl",
            Svg.Rgb("#030a20"), Svg.Rgb("#0b214d"), Svg.Rgb("#2c4f8c"), Svg.Rgb("#FF8A1F"), acc, Svg.Rgb("#060a18"),
            Svg.Rgb("#FFC27A"), 1, true,
            st, (dc, t, calm) => DrawStars(dc, st, t, calm), sil, Svg.Rgb("#13234a"), _ => { },
            (dc, t, calm) =>
            {
                Rim(dc, near, Svg.Rgb("#060a18"), acc);
                // Hub at (62, -1), turning 9° per unit of t, and held at 0° in calm mode.
                using (dc.PushTransform(Mx.Chain(Mx.T(62, -1), Mx.R(calm ? 0 : t * 9 % 360))))
                {
                    // Four copies of the same blade, each turned a further 90° inside the hub
                    // rotation.
                    foreach (double ang in new double[] { 0, 90, 180, 270 })
                    {
                        using (dc.PushTransform(Mx.R(ang)))
                        {
                            Dc.Fill(dc, blade, Svg.Rgb("#060a18"), 1);
                            Dc.Stroke(dc, blade, acc, 1, .8, PenLineCap.Flat, PenLineJoin.Miter);
                            Dc.Stroke(dc, bladeFrame, acc, .8, .8, PenLineCap.Flat, PenLineJoin.Miter);
                            Dc.Stroke(dc, bladeBars, acc, .6, .8, PenLineCap.Flat, PenLineJoin.Miter);
                        }
                    }
                }
                Dc.Circle(dc, 62, -1, 2.6, acc, 1);
            },
            wins,
            (dc, t, calm) =>
            {
                Dc.RectFill(dc, -240, HZ, 480, 40, Svg.Rgb("#0b1c3c"), .7);
                double a = calm ? 1 : .75 + .25 * Math.Sin(t * 1.3);
                foreach (var r in ripples)
                    Dc.Line(dc, r.X, r.Y, r.X + r.W, r.Y, Svg.Rgb("#FFC27A"), 1, r.O * a, PenLineCap.Round);
            },
            true, moonLum);
    }
}
