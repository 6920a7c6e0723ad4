/*
 * Builds a timed confetti salvo once and then redraws it for any moment without keeping per-frame
 * state. KassaSalvo.Build turns an impact time and per-seat landing times into a fixed list of
 * particles and two glow flashes, with every random choice taken from a seeded lookup.
 * KassaConfetti is the layer that draws it: the caller creates one instance with front set to
 * false and one with it set to true over the same salvo, then calls Draw with the current time and
 * anchors on each frame. Each particle's position, fade and spin are closed-form functions of its
 * age, so frames may be skipped or repeated freely.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;

namespace v2rayN.Desktop.Views;

internal sealed class KassaSalvo
{
    /// <summary>
    /// Shape codes; Render and DrawSpark treat any value at or above Spark as a spark.
    /// </summary>
    public const int Paper = 0, Dot = 1, Curl = 2, Spark = 5;
    /// <summary>
    /// Anchor 0 means the slot line; AnchorSeat + i means seat i, which Render resolves as
    /// Seats[Anchor - 7].
    /// </summary>
    private const int AnchorSlot = 0, AnchorSeat = 7;
    /// <summary>
    /// Particles whose depth factor reaches this value are drawn in the front layer.
    /// </summary>
    private const double ZFront = 1.05;

    public sealed class Particle
    {
        /// <summary>
        /// Start and life are in ms, U/V is the offset from the anchor, Vx/Vy is launch speed in
        /// px/s, K is air drag and G is gravity, Wa/Wf/Wp give sideways sway, R0/Rs give spin,
        /// Fp/Fs give flutter, and W/H give size.
        /// </summary>
        public double T0, Life, U, V, Vx, Vy, K, G, Wa, Wf, Wp, R0, Rs, Fp, Fs, W, H;
        public int Anchor, Shape, Color;
        public bool Front;
    }

    public static readonly Color[] Palette =
    {
        Color.Parse("#00FFA3"), Color.Parse("#5CFFC6"), Color.Parse("#B8FFE4"), Color.Parse("#FFFFFF"),
        Color.Parse("#00C27A"), Color.Parse("#F4D58D"), Color.Parse("#EFE3B0"),
    };
    /// <summary>
    /// Cumulative thresholds that ColorOf walks to pick a palette index from a roll.
    /// </summary>
    private static readonly double[] ColorShare = { 0.30, 0.20, 0.15, 0.15, 0.12, 0.08 };

    public readonly List<Particle> Items = new();
    /// <summary>
    /// Each tuple holds start (ms), duration (ms), width as a multiple of slot width, height (px)
    /// and peak opacity.
    /// </summary>
    public readonly List<(double T0, double Dur, double Wide, double H, double Strength)> Flashes = new();

    public static KassaSalvo Build(float impact, float[] land)
    {
        var salvo = new KassaSalvo();
        for (var i = 0; i < 160; i++)
        {
            // Spreads the 160 main pieces left to right across the slot in index order, with a
            // random jitter inside each lane.
            var lane = (i + R(i, 11)) / 160;
            // Pieces near the ends tilt outward by up to 0.75 rad from vertical, plus up to ±0.3
            // rad of jitter.
            var ang = (lane - 0.5) * 1.5 + (R(i, 12) - 0.5) * 0.6;
            var speed = 720 + R(i, 13) * 780;
            // kick scales launch speed and is also passed as the depth factor z, so faster pieces
            // come out bigger and can land in the front layer.
            var kick = 0.72 + R(i, 14) * 0.56;
            salvo.Put(i, impact + R(i, 15) * 50, 1750 + R(i, 16) * 420, AnchorSlot,
                lane, -2, Math.Sin(ang) * speed * kick, -Math.Cos(ang) * speed * kick,
                2.9 + R(i, 17) * 0.7, 1500, kick);
        }
        for (var i = 0; i < 44; i++)
        {
            var s = i + 500;
            // A narrow, faster central jet from the middle fifth of the slot, starting 170 ms
            // after impact.
            var lane = 0.40 + R(s, 11) * 0.20;
            var ang = (R(s, 12) - 0.5) * 0.50;
            var speed = 1300 + R(s, 13) * 520;
            var kick = 0.80 + R(s, 14) * 0.45;
            salvo.Put(s, impact + 170 + R(s, 15) * 40, 1700 + R(s, 16) * 380, AnchorSlot,
                lane, -2, Math.Sin(ang) * speed * kick, -Math.Cos(ang) * speed * kick,
                2.6 + R(s, 17) * 0.5, 1500, kick);
        }
        for (var i = 0; i < 14; i++)
        {
            var s = i + 700;
            var lane = 0.2 + R(s, 11) * 0.6;
            var ang = (lane - 0.5) * 1.3 + (R(s, 12) - 0.5) * 0.4;
            var speed = 800 + R(s, 13) * 650;
            var p = salvo.Put(s, impact + R(s, 15) * 120, 1500 + R(s, 16) * 400, AnchorSlot,
                lane, -2, Math.Sin(ang) * speed, -Math.Cos(ang) * speed,
                3.0 + R(s, 17) * 0.6, 1400, 1.0, shapeOf: Spark);
            // Sparks override their size, colour index and twinkle rate after Put has filled them
            // in.
            p.W = 10 + R(s, 33) * 8;
            p.Color = 3;
            p.Fs = 14 + R(s, 34) * 10;
        }
        // At most 9 seats are used, each getting 12 small pieces that start at that seat's landing
        // time.
        for (var i = 0; i < Math.Min(land.Length, 9); i++)
        {
            for (var k = 0; k < 12; k++)
            {
                var s = 4000 + i * 50 + k;
                // The angle is centred on -π/2, which points straight up in screen space, so
                // pieces fan upward within ±1.2 rad.
                var ang = -Math.PI / 2 + (R(s, 11) - 0.5) * 2.4;
                var speed = 200 + R(s, 12) * 260;
                var kick = 0.7 + R(s, 13) * 0.4;
                var p = salvo.Put(s, land[i] + R(s, 14) * 30, 560 + R(s, 15) * 160, AnchorSeat + i,
                    0, -4, Math.Cos(ang) * speed, Math.Sin(ang) * speed,
                    4.2, 700, kick);
                p.W *= 0.7;
                p.H *= 0.7;
            }
        }
        // вспышки
        salvo.Flashes.Add((impact - 10, 420, 1.5, 150, 1));
        salvo.Flashes.Add((impact + 160, 320, 0.8, 110, 0.7));
        return salvo;
    }

    private Particle Put(int seed, double start, double life, int anchor, double au, double av,
        double speedX, double speedY, double air, double gravity, double z, int shapeOf = -1)
    {
        var roll = R(seed, 21);
        // Unless a shape is forced, a roll below 0.74 gives paper, a roll below 0.92 gives a dot,
        // and anything else gives a curl.
        var shape = shapeOf >= 0 ? shapeOf : roll < 0.74 ? Paper : roll < 0.92 ? Dot : Curl;
        var p = new Particle
        {
            T0 = start, Life = Math.Max(0, Math.Min(life, 4240 - start)), Anchor = anchor,
            U = au, V = av, Vx = speedX, Vy = speedY, K = air, G = gravity,
            Wa = (5 + R(seed, 23) * 10) * z, Wf = 5 + R(seed, 24) * 4,
            Wp = R(seed, 25) * 2 * Math.PI, R0 = R(seed, 26) * 2 * Math.PI, Rs = (R(seed, 27) - 0.5) * 16,
            Fp = R(seed, 28) * 2 * Math.PI, Fs = 5 + R(seed, 29) * 9,
            W = shape switch { Paper => (7 + R(seed, 30) * 4.5) * z, Dot => (3.6 + R(seed, 30) * 2.0) * z, Curl => (4 + R(seed, 30) * 2.5) * z, _ => 2 + R(seed, 30) * 1.4 },
            H = shape == Paper ? (3.2 + R(seed, 31) * 2.0) * z : 0, Shape = shape,
            Color = ColorOf(R(seed, 22)), Front = shape >= Spark || anchor >= 6 || z >= ZFront,
        };
        Items.Add(p);
        return p;
    }

    /// <summary>
    /// For example, r = 0.6 passes the cumulative 0.30 and 0.50 and stops at 0.65, giving index 2;
    /// a roll at or beyond the sum of the shares falls back to 0.
    /// </summary>
    private static int ColorOf(double r)
    {
        var cum = 0.0;
        for (var i = 0; i < ColorShare.Length; i++)
        {
            cum += ColorShare[i];
            if (r < cum)
                return i;
        }
        return 0;
    }

    private static double R(int i, int k) => FennenorKassaView.Rnd(i, k);
}

/// <summary>Частицы одного слоя за кадр: никакой логики, всё — от времени вспышки.</summary>
internal sealed class KassaConfetti : Avalonia.Controls.Control
{
    /// <summary>
    /// One layer of a salvo; the front flag picks which particles this layer draws and whether it
    /// also draws the flashes.
    /// </summary>
    private readonly KassaSalvo _salvo;
    private readonly bool _front;
    private double _t;
    private KassaAnchors? _anchors;

    public KassaConfetti(KassaSalvo salvo, bool front)
    {
        _salvo = salvo;
        _front = front;
    }

    /// <summary>
    /// Only stores the frame time and anchors and asks for a redraw; the drawing itself happens in
    /// Render.
    /// </summary>
    public void Draw(double t, KassaAnchors anchors)
    {
        _t = t;
        _anchors = anchors;
        InvalidateVisual();
    }

    public override void Render(DrawingContext ctx)
    {
        // Nothing is drawn until Draw has supplied anchors at least once.
        if (_anchors is not { } a)
            return;
        if (_front)
            DrawFlashes(ctx, a);
        foreach (var p in _salvo.Items)
        {
            if (p.Front != _front)
                continue;
            var age = _t - p.T0;
            // A particle is visible only between its start time and the end of its clipped life.
            if (age < 0 || age > p.Life)
                continue;
            Point origin;
            if (p.Anchor == 0)
                origin = new Point(a.SlotLeft + p.U * (a.SlotRight - a.SlotLeft), a.SlotY + p.V);
            else
            {
                var s = p.Anchor - 7;
                // If a seat index has no matching point, the particle falls back to the centre of
                // the slot line.
                var sp = s >= 0 && s < a.Seats.Length ? a.Seats[s] : new Point((a.SlotLeft + a.SlotRight) / 2, a.SlotY);
                origin = new Point(sp.X + p.U, sp.Y + p.V);
            }
            var sec = age / 1000;
            // Motion with linear drag: speed decays as e^(-K·t), and gravity pulls toward a
            // terminal fall speed of G/K. For example, K = 2.9 and G = 1500 settle near 517 px/s
            // downward.
            var linear = 1 - Math.Exp(-p.K * sec);
            var gOver = p.G / p.K;
            // The sway amplitude is multiplied by the same drag factor, so it starts at zero and
            // grows as the piece slows.
            var ox = origin.X + p.Vx / p.K * linear + p.Wa * Math.Sin(p.Wf * sec + p.Wp) * linear;
            var oy = origin.Y + (p.Vy - gOver) / p.K * linear + gOver * sec;
            if (p.Shape >= KassaSalvo.Spark)
            {
                DrawSpark(ctx, p, ox, oy, age);
                continue;
            }
            var life = p.Life / 1000;
            // Fades in over the first 0.06 s and fades out over the last 32 % of life. For
            // example, with a life of 2 s fading starts at 1.36 s, and at 1.68 s alpha is 0.32 /
            // 0.64 = 0.5.
            var alpha = Math.Min(1, sec / 0.06) * (sec > life * 0.68 ? (life - sec) / (life * 0.32) : 1);
            var flutter = Math.Abs(Math.Cos(p.Fp + p.Fs * sec));
            alpha = Math.Clamp(alpha * (0.5 + 0.5 * flutter), 0, 1);
            var c = KassaSalvo.Palette[p.Color];
            var brush = new SolidColorBrush(Color.FromArgb((byte)(alpha * 255), c.R, c.G, c.B));
            // Flutter squashes the piece vertically to between 18 % and 100 % and also dims it,
            // which imitates a flipping card. The piece is then spun and moved to its position.
            var matrix = Matrix.CreateScale(1, 0.18 + 0.82 * flutter)
                         * Matrix.CreateRotation(p.R0 + p.Rs * sec)
                         * Matrix.CreateTranslation(ox, oy);
            using var _ = ctx.PushTransform(matrix);
            switch (p.Shape)
            {
                case KassaSalvo.Paper:
                    ctx.DrawRectangle(brush, null, new Rect(-p.W / 2, -p.H / 2, p.W, p.H));
                    break;
                case KassaSalvo.Dot:
                    ctx.DrawEllipse(brush, null, new Point(0, 0), p.W / 2, p.W / 2);
                    break;
                default:
                    var geo = new StreamGeometry();
                    using (var g = geo.Open())
                    {
                        // A curl is an unfilled arc of radius W from angle 0 to 2.5 rad, stroked
                        // 1.9 px wide.
                        g.BeginFigure(new Point(p.W, 0), false);
                        g.ArcTo(new Point(p.W * Math.Cos(2.5), p.W * Math.Sin(2.5)), new Size(p.W, p.W), 0, false, SweepDirection.Clockwise);
                        g.EndFigure(false);
                    }
                    ctx.DrawGeometry(null, new Pen(brush, 1.9), geo);
                    break;
            }
        }
    }

    private static void DrawSpark(DrawingContext ctx, KassaSalvo.Particle p, double x, double y, double age)
    {
        var life = age / p.Life;
        var sec = age / 1000;
        // The size twinkles between half and full, ramps up over the first 10 % of life and
        // shrinks to nothing over the last 30 %. Dividing by 32 maps the 32-px template to a
        // radius of about W.
        var grow = (0.5 + 0.5 * Math.Abs(Math.Sin(p.Fp + p.Fs * sec))) * (life > 0.7 ? (1 - life) / 0.3 : 1)
                   * Math.Min(1, life * 10) * p.W / 32;
        if (grow <= 0)
            return;
        var matrix = Matrix.CreateScale(grow, grow) * Matrix.CreateRotation(p.R0 + life * 0.9) * Matrix.CreateTranslation(x, y);
        using var _ = ctx.PushTransform(matrix);
        var core = new RadialGradientBrush();
        core.GradientStops.Add(new GradientStop(Color.FromArgb(230, 255, 255, 255), 0d));
        core.GradientStops.Add(new GradientStop(Color.FromArgb(102, 160, 255, 220), 0.25d));
        core.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 255, 163), 1d));
        ctx.DrawEllipse(core, null, new Point(0, 0), 32, 32);
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            // A four-pointed star with tips at ±31, whose sides pinch in toward the centre through
            // control points at ±2.6.
            g.BeginFigure(new Point(0, -31), isFilled: true);
            g.QuadraticBezierTo(new Point(2.6, -2.6), new Point(31, 0));
            g.QuadraticBezierTo(new Point(2.6, 2.6), new Point(0, 31));
            g.QuadraticBezierTo(new Point(-2.6, 2.6), new Point(-31, 0));
            g.QuadraticBezierTo(new Point(-2.6, -2.6), new Point(0, -31));
            g.EndFigure(true);
        }
        ctx.DrawGeometry(Brushes.White, null, geo);
    }

    private void DrawFlashes(DrawingContext ctx, KassaAnchors a)
    {
        var slotX = a.SlotRight - a.SlotLeft;
        foreach (var fl in _salvo.Flashes)
        {
            var lf = (_t - fl.T0) / fl.Dur;
            if (lf <= 0 || lf >= 1)
                continue;
            // Opacity rises linearly over the first 12 % of the flash and then decays as a 1.6
            // power. For example, at lf = 0.56 it is 0.5^1.6 ≈ 0.33 of the strength.
            var alpha = fl.Strength * (lf < 0.12 ? lf / 0.12 : Math.Pow(1 - (lf - 0.12) / 0.88, 1.6));
            // Wide is a radius factor: 1.5 gives an ellipse reaching 0.75 of the slot width on
            // either side of its centre.
            var w = slotX * fl.Wide / 2;
            var h = fl.H / 2;
            using var _ = ctx.PushOpacity(Math.Clamp(alpha, 0, 1));
            var brush = new RadialGradientBrush();
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(242, 235, 255, 247), 0));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(184, 120, 255, 205), 0.2));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(56, 0, 255, 163), 0.52));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 255, 163), 1));
            ctx.DrawEllipse(brush, null, new Point((a.SlotLeft + a.SlotRight) / 2, a.SlotY), w, h);
        }
    }
}
