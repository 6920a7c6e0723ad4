/*
 * Builds a success card in which a receipt-printer body slides in, a paper slip feeds out beneath
 * it, the newly added seats light up one by one, a stamp drops onto the slip and confetti bursts
 * from the seats. The constructor builds the whole control tree once and computes the seat landing
 * times, which both the seat animation and the confetti salvo use. Apply then maps a single time
 * value onto every opacity and transform, so any frame can be rebuilt from time alone. A
 * DispatcherTimer reads a stopwatch and calls Apply until the countdown runs out, while a still
 * view jumps straight to the final frame. The static helpers at the end are pure timing and easing
 * functions with no shared state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace v2rayN.Desktop.Views;

/// <summary>
/// Success screen: a thermal cash printer prints the receipt, new seats drop
/// into the receipt's own slot and confetti bursts once those seats land.
/// Timeline t in milliseconds since construction.
/// </summary>
public sealed partial class FennenorKassaView : Panel
{
    /// <summary>Last moment anything moves.</summary>
    public const float EndMs = 4300f;

    /// <summary>
    /// The paper feed runs from 380 ms for 1300 ms, so FeedDoneMs is exactly FeedStartMs + FeedMs,
    /// the moment Feed reaches full travel.
    /// </summary>
    const float FeedStartMs = 380f;
    const float FeedMs = 1300f;
    const float FeedDoneMs = 1680f;

    /// <summary>Seats land, the confetti banks out and the heros glow.</summary>
    public const float SeatsImpactMs = 2140f;

    /// <summary>
    /// SeatStepMs is the normal gap between landings, and SeatsSpreadMs caps the whole run.
    /// MaxNewSeats limits how many seats are animated as new.
    /// </summary>
    const float SeatStepMs = 190f;
    const float SeatsSpreadMs = 570f;
    const int MaxNewSeats = 9;

    /// <summary>
    /// At most this many seats are drawn, taken from the end of the after count.
    /// </summary>
    const int Slots = 10;

    readonly int _before;
    readonly int _after;
    readonly bool _still;

    /// <summary>Landing time in ms for the k-th newly added seat.</summary>
    readonly float[] _land;

    /// <summary>
    /// Optional monospaced font for numbers and the LCD. When it is null, FontFamily.Default is
    /// used.
    /// </summary>
    readonly FontFamily? _mono;

    readonly Border _printer;
    readonly Border _paper;
    readonly TextBlock _lcdPrinting;
    readonly TextBlock _lcdResult;
    readonly KassaLcdIcon _lcdIcon;
    readonly KassaLed _led;
    readonly KassaStamp _stamp;
    readonly Border _slot;
    readonly List<KassaSeat> _seats = new();
    readonly Border _done;
    readonly Border _countdown;
    readonly TextBlock _arrow;
    readonly TextBlock _afterText;
    readonly KassaConfetti _back;
    readonly KassaConfetti _front;

    readonly Stopwatch _watch = new();
    DispatcherTimer? _timer;
    /// <summary>
    /// Current time in ms. It is uncapped, so it keeps growing past EndMs while the countdown runs.
    /// </summary>
    float _t;

    public FennenorKassaView(int before, int after, int amount, string expires,
                           FontFamily? mono, bool still, Action onDone)
    {
        _before = before;
        _after = after;
        _still = still;
        _mono = mono;

        // The seat difference is clamped to 0..9, so a lower after gives 0 new seats and a big
        // jump animates only 9. Example: before 5, after 8 gives 3.
        int added = Math.Clamp(after - before, 0, MaxNewSeats);
        _land = SeatLand(added);

        _led = new KassaLed { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        _lcdIcon = new KassaLcdIcon { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
        // LcdText reads _mono, so _mono must be assigned before this line.
        _lcdPrinting = LcdText("ПЕЧАТЬ ЧЕКА");
        _lcdResult = LcdText("МЕСТА +" + added.ToString(System.Globalization.CultureInfo.InvariantCulture));

        var lcd = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8, Margin = new Thickness(10, 0) };
        // Both LCD lines sit stacked in an 18 px clipped panel, so each one vanishes as it slides
        // 18 px up or down in Apply.
        var lcdText = new Panel { Height = 18, ClipToBounds = true };
        lcdText.Children.Add(_lcdPrinting);
        lcdText.Children.Add(_lcdResult);
        Grid.SetColumn(_lcdIcon, 0);
        Grid.SetColumn(lcdText, 1);
        lcd.Children.Add(_lcdIcon);
        lcd.Children.Add(lcdText);

        // Intake through which the paper comes out. The slot top is its dark
        // clip, so the paper only shows once it has passed inside.
        var slotBack = new Border
        {
            Height = 34,
            CornerRadius = new CornerRadius(9),
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.Parse("#03120B")),
            BorderBrush = new SolidColorBrush(Color.FromArgb(36, Brand.R, Brand.G, Brand.B)),
            BorderThickness = new Thickness(1),
            Child = new Panel
            {
                Children =
                {
                    new Border
                    {
                        // A dark fade at the top of the slot reads as its inner shadow.
                        Height = 6,
                        VerticalAlignment = VerticalAlignment.Top,
                        Background = VGradient(Color.FromArgb(179, 0, 0, 0), Colors.Transparent),
                    },
                    lcd,
                },
            },
        };

        var readout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 10,
            Margin = new Thickness(14, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(_led, 0);
        Grid.SetColumn(slotBack, 1);
        readout.Children.Add(_led);
        readout.Children.Add(slotBack);

        // A soft graphite, not matte black: the body has to read as a device
        // against the black card instead of vanishing into it.
        var body = new KassaPrinterBody { Height = 64, Child = readout };

        // The slot under the body is tucked up 3 px by the negative margin. Apply also uses its
        // position as the confetti anchor.
        _slot = new Border
        {
            Height = 12,
            Margin = new Thickness(10, -3, 10, 0),
            CornerRadius = new CornerRadius(0, 0, 9, 9),
            Background = new SolidColorBrush(Color.Parse("#050806")),
            Child = new KassaSlotHead(),
        };

        // The negative side margin makes the printer 8 px wider than the paper on each side, so
        // the paper looks like it comes out of it.
        _printer = new Border
        {
            Margin = new Thickness(-8, 0),
            Child = new StackPanel { Children = { body, _slot } },
        };

        var headline = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "Поздравляем!", FontSize = 24, FontWeight = FontWeight.ExtraBold,
                                LetterSpacing = -0.4, Foreground = Brushes.White },
                new TextBlock { Text = "Места добавлены", FontSize = 14, FontWeight = FontWeight.Bold,
                                Margin = new Thickness(0, 4, 0, 0), Foreground = new SolidColorBrush(InkSoft) },
            },
        };

        // The stamp shows the same clamped "+N" as the LCD result, not the raw after minus before.
        _stamp = new KassaStamp("МЕСТА ДОБАВЛЕНЫ", "+" + added.ToString(System.Globalization.CultureInfo.InvariantCulture), mono)
        {
            Width = 116,
            Height = 116,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -6, -6, 0),
            IsHitTestVisible = false,
        };

        var receipt = new Panel
        {
            MinHeight = 104,
            Children = { headline, _stamp },
        };

        _arrow = new TextBlock { Text = "→", FontSize = 26, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(InkSoft) };
        _afterText = new TextBlock
        {
            Text = after.ToString(System.Globalization.CultureInfo.InvariantCulture),
            FontFamily = mono ?? FontFamily.Default,
            FontSize = 32,
            FontWeight = FontWeight.ExtraBold,
            LetterSpacing = -1,
            Foreground = new SolidColorBrush(Brand),
            Effect = Glow(0.45),
        };
        var count = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Height = 38,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = before.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    FontFamily = mono ?? FontFamily.Default,
                    FontSize = 32,
                    FontWeight = FontWeight.ExtraBold,
                    LetterSpacing = -1,
                    Foreground = new SolidColorBrush(Color.Parse("#AEB8B2")),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                _arrow,
                _afterText,
            },
        };

        var seats = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0),
        };
        // One seat control is created per slot index from KassaSlots. Its K is the new-seat index,
        // or -1 for an existing seat.
        foreach (int slot in KassaSlots(before, after, added))
        {
            var seat = new KassaSeat(slot) { Width = 22, Height = 32 };
            _seats.Add(seat);
            seats.Children.Add(seat);
        }

        var seatsBox = new KassaSeatsBox
        {
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(10, 12, 10, 10),
            Child = new StackPanel
            {
                Children =
                {
                    count,
                    seats,
                    new TextBlock
                    {
                        Text = "мест для устройств",
                        FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#C9D1CC")),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 8, 0, 0),
                    },
                },
            },
        };

        StackPanel rows;
        var paper = new StackPanel
        {
            Children =
            {
                receipt,
                seatsBox,
                (rows = new StackPanel
                {
                    Margin = new Thickness(0, 10, 0, 0),
                    Children =
                    {
                        Dashes(0.12),
                        ReceiptLine("Подписка до", new TextBlock { Text = expires, FontSize = 13, FontWeight = FontWeight.Bold,
                                    Foreground = new SolidColorBrush(Brand), VerticalAlignment = VerticalAlignment.Center }),
                    },
                }),
                new StackPanel
                {
                    Margin = new Thickness(0, 8, 0, 0),
                    Children =
                    {
                        Dashes(0.14),
                        TotalLine(amount),
                    },
                },
            },
        };
        // The paper Border gets the feed transform in Apply. Its measured height sets how far up
        // it starts.
        _paper = new Border
        {
            Child = new KassaPaper { Padding = new Thickness(16, 18, 16, 24), Child = paper },
        };

        // Clipping here hides the paper while it is translated upward, so it seems to emerge from
        // the slot. The -6 margin tucks it under the slot.
        var paperWindow = new Border
        {
            Margin = new Thickness(0, -6, 0, 0),
            Padding = new Thickness(0, 0, 0, 4),
            ClipToBounds = true,
            Child = _paper,
        };
        // The origin at the left edge makes the horizontal scale shrink the bar toward the left.
        // It is hidden in still mode because nothing counts down.
        _countdown = new Border
        {
            Height = 3,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = new SolidColorBrush(Color.FromArgb(77, 255, 255, 255)),
            RenderTransformOrigin = new RelativePoint(0, 0.5, RelativeUnit.Relative),
            IsVisible = !still,
        };

        _done = new Border
        {
            Margin = new Thickness(0, 14, 0, 0),
            Height = 48,
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromArgb(15, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(41, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new Panel
            {
                Children =
                {
                    new TextBlock { Text = "Готово", FontSize = 14, FontWeight = FontWeight.ExtraBold,
                                    LetterSpacing = 0.6, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center },
                    _countdown,
                },
            },
        };
        // onDone is only invoked from this click. The view never closes itself, and
        // AutoCloseAfterMs only tells callers when to do it.
        _done.PointerReleased += (_, _) => onDone();

        var stack = new StackPanel
        {
            Children = { _printer, paperWindow, _done },
        };

        // The salvo is built once from the same impact time and landing times that drive the
        // seats, so bursts line up with landings.
        var salvo = KassaSalvo.Build(SeatsImpactMs, _land);
        _back = new KassaConfetti(salvo, false) { IsHitTestVisible = false };
        _front = new KassaConfetti(salvo, true) { IsHitTestVisible = false };
        // The back confetti is drawn behind the card and the front one over it. Neither takes hit
        // tests, so the Done button still gets clicks.
        Children.Add(_back);
        Children.Add(stack);
        Children.Add(_front);

        // A still view renders the final pose once and starts no stopwatch or timer.
        if (still)
        {
            _t = EndMs;
            Apply();
            return;
        }

        _t = 0;
        Apply();
        _watch.Start();
        // About 60 ticks per second at Render priority. Each tick redraws from elapsed time, not
        // from a tick count.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, (_, _) => Tick());
        _timer.Start();
    }

    /// <summary>Animation plus a reading pause; only the reading pause for a static view.</summary>
    public static int AutoCloseAfterMs(bool still)
    {
        if (!still)
        {
            // Example: 2140 + 6000 = 8140 ms. This matches the moment the countdown bar reaches
            // zero in Apply.
            return (int)SeatsImpactMs + 6000;
        }

        return 6000;
    }

    void Tick()
    {
        // Time is taken from the stopwatch, so late or dropped ticks skip frames instead of
        // slowing the animation.
        _t = (float)_watch.Elapsed.TotalMilliseconds;
        Apply();
        // The timer stops at the animated auto-close point, 8140 ms. The final frame drawn then
        // stays on screen.
        if (_t >= AutoCloseAfterMs(false))
        {
            _timer?.Stop();
        }
    }

    void Apply()
    {
        // Effects driven by clock freeze in their final pose at EndMs. The recoil, jolt and
        // countdown read the uncapped _t instead.
        float clock = Math.Min(_t, EndMs);

        // 1. The printer body fades and slides in, then recoils when the seats land.
        double prog = OutCubic(Span(clock, 0, 380));
        // Over 210 ms the printer lifts up to about 3.4 px and returns, damped toward the end.
        // Example: at 105 ms, OutQuad(0.5) = 0.75, sin(0.75π) ≈ 0.707 and the damping is 0.8, so
        // the offset is about -1.92 px.
        double recoil = _t >= SeatsImpactMs
            ? -3.4 * Math.Sin(Math.PI * OutQuad(Span(_t, SeatsImpactMs, 210))) * (1 - Span(_t, SeatsImpactMs, 210) * 0.4) : 0;
        _printer.Opacity = prog;
        _printer.RenderTransform = Translate(0, Mix(-10, 0, prog) + recoil);

        // 2. The paper feeds out along the stepper profile and jolts as the seats land.
        double paper = Feed((clock - FeedStartMs) / FeedMs);
        // A single 130 ms sine bump of up to 2.4 px, peaking 65 ms after impact.
        double jolt = _t > SeatsImpactMs && _t < SeatsImpactMs + 130
            ? 2.4 * Math.Sin(Math.PI * (_t - SeatsImpactMs) / 130) : 0;
        // Before the first layout Bounds is zero, so 600 px is used to keep the paper hidden above
        // the clip.
        double h = _paper.Bounds.Height > 0 ? _paper.Bounds.Height : 600;
        // At paper = 0 the slip sits a full height up, out of view. At 1 it rests in place.
        _paper.RenderTransform = Translate(0, -(1 - paper) * h + jolt);

        // 3. LCD: "printing" stays up while the paper comes out, then the new
        // count slides in.
        double outgo = InOutCubic(Span(clock, 1560, 300));
        // Example: at clock 1710, Span gives 0.5 and InOutCubic gives 0.5, so the "printing" text
        // is half faded and 9 px up. The result text starts 60 ms later and slides up from below.
        _lcdPrinting.Opacity = 1 - outgo;
        _lcdPrinting.RenderTransform = Translate(0, -18 * outgo);
        double lcdIn = OutCubic(Span(clock, 1560 + 60, 340));
        _lcdResult.Opacity = lcdIn;
        _lcdResult.RenderTransform = Translate(0, 18 * (1 - lcdIn));
        _lcdIcon.T = clock;
        _led.T = clock;

        // 4. The arrow comes in before the first seat lands, seats light and
        // bounce as they land, and the new count shows once the last one has.
        float heroAt = SeatsImpactMs;
        // With no new seats the arrow is timed as if a seat landed at impact.
        float firstLand = _land.Length > 0 ? _land[0] : heroAt;
        // Example with 3 seats: the first lands at 1760, so the arrow fades and slides in from
        // 1540 to 1800.
        double arrowIn = OutCubic(Span(clock, firstLand - 220, 260));
        _arrow.Opacity = arrowIn;
        _arrow.RenderTransform = Translate(Mix(-6, 0, arrowIn), 0);
        foreach (var s in _seats)
        {
            // Only new seats whose landing time has passed are lit. Existing seats (K = -1) are
            // never lit here.
            s.Lit = s.K >= 0 && s.K < _land.Length && clock >= _land[s.K];
            if (s.K >= 0 && s.K < _land.Length)
            {
                double landProg = OutCubic(Span(clock, _land[s.K], 320));
                double env = Math.Sin(Math.PI * landProg);
                // A squash that peaks halfway through the 320 ms landing: up to 16% wider and 14%
                // shorter, then back to 1 by the end.
                s.RenderTransform = new ScaleTransform(1 + 0.16 * env, 1 - 0.14 * env);
            }
        }
        // The new count appears all at once when the last seat lands. If no seats were added it
        // shows from the start.
        _afterText.Opacity = (_land.Length == 0 || clock >= _land[^1]) ? 1 : 0;

        // 5. "places added" stamp smashes in, slightly past center, then settles.
        float stampAt = heroAt - 220;
        double stampIn = InCubic(Span(clock, stampAt, 220));
        double stampScale = clock < heroAt
            ? Mix(1.9, 1.0, stampIn)
            : 1.0 + 0.04 * Math.Sin(Math.PI * Span(clock, heroAt, 200));
        // Opacity rises over 70 ms from the stamp's start and is capped at 0.92.
        _stamp.Opacity = 0.92 * (clock < stampAt ? 0 : Math.Min(1, (clock - stampAt) / 70));
        _stamp.RenderTransform = new TransformGroup
        {
            Children =
            {
                new ScaleTransform(stampScale, stampScale),
                new RotateTransform(Mix(-22, 0, stampIn)),
            },
        };
        _stamp.Spread = (float)OutCubic(Span(clock, heroAt, 520));

        // 6. The action button comes up with the heros.
        double actIn = OutCubic(Span(clock, heroAt - 160, 420));
        _done.Opacity = actIn;
        _done.RenderTransform = Translate(0, Mix(10, 0, actIn));
        // The bar shrinks from full width at impact to zero 6000 ms later. It uses _t because
        // clock stops at 4300.
        _countdown.RenderTransform = new ScaleTransform(Math.Clamp(1 - Math.Max(0f, _t - heroAt) / 6000d, 0, 1), 1);

        // 7. Confetti springs out of the receipt's own seats.
        if (_slot.TranslatePoint(new Point(0, 0), this) is { } p)
        {
            // The x range is the slot width inset 10 px on each side. Seat points are the centre
            // of a 22 × 32 seat, ordered by K to match the order of _land. A seat that cannot be
            // located falls back to the slot corner.
            var anchors = new KassaAnchors(
                p.X + 10,
                p.X + _slot.Bounds.Width - 10,
                p.Y + 6, // where a seat bottom dips into the slot
                _seats.Where(x => x.K >= 0).OrderBy(x => x.K)
                    .Select(x => x.TranslatePoint(new Point(11, 16), this) ?? p).ToArray());
            _back.Draw(clock, anchors);
            _front.Draw(clock, anchors);
        }
    }

    Avalonia.Controls.TextBlock LcdText(string text) => new()
    {
        Text = text,
        FontFamily = _mono ?? FontFamily.Default,
        FontSize = 12.5,
        FontWeight = FontWeight.Bold,
        LetterSpacing = 1.2,
        Foreground = new SolidColorBrush(Brand),
        VerticalAlignment = VerticalAlignment.Center,
        Effect = Glow(0.5),
    };

    // A receipt row: label, dot leader and value.
    Avalonia.Controls.Grid ReceiptLine(string label, Control value)
    {
        var key = new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 0.3,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Zinc300),
        };
        var grid = new Grid
        {
            ColumnDefinitions = new("Auto,*,Auto"),
            Height = 30,
            Margin = new Thickness(0, 4, 0, 0),
        };
        var leader = DotLeader();
        Grid.SetColumn(key, 0);
        Grid.SetColumn(leader, 1);
        Grid.SetColumn(value, 2);
        grid.Children.Add(key);
        grid.Children.Add(leader);
        grid.Children.Add(value);
        return grid;
    }

    // The bill's total line, bolder and on the same geometry as ReceiptLine so the
    // two end up aligned in one column.
    Avalonia.Controls.Grid TotalLine(int amount)
    {
        var key = new TextBlock
        {
            Text = "ИТОГО",
            FontSize = 13,
            FontWeight = FontWeight.ExtraBold,
            LetterSpacing = 1.2,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.White,
        };
        var val = new TextBlock
        {
            Text = amount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ₽",
            FontFamily = _mono ?? FontFamily.Default,
            FontSize = 19,
            FontWeight = FontWeight.ExtraBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Brand),
            Effect = Glow(0.35),
        };
        var grid = new Grid
        {
            ColumnDefinitions = new("Auto,*,Auto"),
            Height = 36,
            Margin = new Thickness(0, 10, 0, 0),
        };
        var leader = DotLeader();
        Grid.SetColumn(key, 0);
        Grid.SetColumn(leader, 1);
        Grid.SetColumn(val, 2);
        grid.Children.Add(key);
        grid.Children.Add(leader);
        grid.Children.Add(val);
        return grid;
    }

    /// <summary>
    /// A 0-to-1 line with Stretch.Fill is scaled to the column width, which turns it into a
    /// full-width dotted rule.
    /// </summary>
    static Avalonia.Controls.Shapes.Line DotLeader() => new()
    {
        StartPoint = new Point(0, 0),
        EndPoint = new Point(1, 0),
        Stretch = Stretch.Fill,
        Height = 1.5,
        Margin = new Thickness(6, 5, 6, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Stroke = new SolidColorBrush(Color.FromArgb(56, 255, 255, 255)),
        StrokeThickness = 1.5,
        StrokeDashArray = [1, 1],
    };

    /// <summary>
    /// The alpha fraction becomes a byte. Example: 0.12 × 255 = 30.6, which rounds to 31.
    /// </summary>
    static Avalonia.Controls.Shapes.Line Dashes(double alpha) => new()
    {
        StartPoint = new Point(0, 0),
        EndPoint = new Point(1, 0),
        Stretch = Stretch.Fill,
        Height = 1,
        Stroke = new SolidColorBrush(Color.FromArgb((byte)Math.Round(alpha * 255), 255, 255, 255)),
        StrokeThickness = 1,
        StrokeDashArray = [4, 3],
    };

    static LinearGradientBrush VGradient(Color from, Color to) => new()
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        GradientStops = { new GradientStop(from, 0), new GradientStop(to, 1) },
    };

    /// <summary>
    /// Apply calls this every frame, so each call allocates a fresh transform.
    /// </summary>
    static ITransform Translate(double x, double y) => new TranslateTransform(x, y);

    // --- Pure kinematics --------------------------------------------------------

    /// <summary>
    /// Seats land one after another at a 190 ms pitch, the last one on
    /// <see cref="SeatsImpactMs"/>. With more seats the pitch shrinks so the
    /// whole run spans at most 570 ms.
    /// </summary>
    internal static float[] SeatLand(int newSeats)
    {
        // Inputs outside 0..9 are clamped, so the array never has more than 9 entries.
        int n = Math.Clamp(newSeats, 0, MaxNewSeats);
        if (n == 0)
        {
            return Array.Empty<float>();
        }

        // Example for 5 seats: 570 / 4 = 142.5 is less than 190, so the landings fall at 1570,
        // 1712.5, 1855, 1997.5 and 2140. For 3 seats the step stays 190: 1760, 1950, 2140.
        float step = n == 1 ? SeatStepMs : Math.Min(SeatStepMs, SeatsSpreadMs / (n - 1));
        return Enumerable.Range(0, n).Select(k => SeatsImpactMs - (n - 1 - k) * step).ToArray();
    }

    /// <summary>
    /// For each of the last <see cref="Slots"/> seats of <paramref name="after"/>,
    /// the index of the newly added seat it shows, or -1 for a seat that was
    /// already there.
    /// </summary>
    internal static IEnumerable<int> KassaSlots(int before, int after, int added)
    {
        // Only the last 10 seat positions are produced. Example: after 14 starts at index 4, and
        // after 8 starts at 0.
        int first = Math.Max(0, after - Slots);
        for (int i = first; i < after; i++)
        {
            // New seats are the final added positions. Example: after 8, added 3 gives k = i - 5,
            // so indices 5, 6 and 7 map to 0, 1 and 2, and the rest map to -1.
            int k = i - (after - added);
            yield return k >= 0 && k < added ? k : -1;
        }
    }

    /// <summary>Travel 0..1 along <see cref="FeedPath"/> for time fraction p, linearly interpolated.</summary>
    internal static double Feed(double p)
    {
        // Progress outside 0..1 is clamped, so the paper stays hidden before 380 ms and fully out
        // after 1680 ms.
        if (p <= 0)
        {
            return 0;
        }
        if (p >= 1)
        {
            return 1;
        }

        // Because p < 1 here, i is at most 399, so i + 1 stays inside the 401-entry table.
        // Example: p = 0.5 reads entry 200 directly.
        double x = p * (FeedPath.Length - 1);
        int i = (int)x;
        return FeedPath[i] + (FeedPath[i + 1] - FeedPath[i]) * (x - i);
    }

    /// <summary>
    /// Unit travel profile for the paper feed stepper, sampled at 400 steps.
    /// </summary>
    static readonly float[] FeedPath = FeedTable(400, 0.18f, 0.26f);

    /// <summary>
    /// Velocity ramps up with a smoothstep, holds, then ramps down with a
    /// smoothstep; its trapezoid-integrated travel is normalised to 0..1.
    /// </summary>
    /// <param name="n">Number of samples, inclusive of both ends.</param>
    /// <param name="accel">Fraction of the total time spent ramping up.</param>
    /// <param name="decel">Fraction of the total time spent ramping down.</param>
    static float[] FeedTable(int n, float accel, float decel)
    {
        float Smooth(float x)
        {
            float h = Math.Clamp(x, 0f, 1f);
            return h * h * (3f - 2f * h);
        }

        // n + 1 samples cover both ends. With accel 0.18 and decel 0.26, velocity is 0 at x = 0,
        // is 1 from x = 0.18 to 0.74, and falls back to 0 at x = 1.
        var v = new float[n + 1];
        for (int i = 0; i <= n; i++)
        {
            float x = i / (float)n;
            v[i] = Smooth(x / accel) * (1f - Smooth((x - (1f - decel)) / decel));
        }

        var path = new float[n + 1];
        float acc = 0;
        for (int i = 1; i <= n; i++)
        {
            // The trapezoid rule adds the average of neighbouring velocities, so path is the
            // cumulative distance with path[0] = 0.
            acc += (v[i - 1] + v[i]) / 2f;
            path[i] = acc;
        }

        for (int i = 0; i <= n; i++)
        {
            // Dividing by the total makes path[n] exactly 1. This needs at least one nonzero
            // velocity sample.
            path[i] /= acc;
        }
        return path;
    }

    /// <summary>Progress 0..1 of t through [t0, t0 + dur].</summary>
    internal static double Span(double t, double t0, double dur) =>
        Math.Clamp((t - t0) / dur, 0, 1);

    internal static double Mix(double a, double b, double p) => a + (b - a) * p;
    internal static double OutCubic(double p) => 1 - Math.Pow(1 - p, 3);
    internal static double InCubic(double p) => p * p * p;
    internal static double OutQuad(double p) => 1 - (1 - p) * (1 - p);

    /// <summary>
    /// Both branches give 0.5 at p = 0.5, so the curve joins smoothly in the middle.
    /// </summary>
    internal static double InOutCubic(double p) =>
        p < 0.5 ? 4 * p * p * p : 1 - Math.Pow(-2 * p + 2, 3) / 2;

    /// <summary>Deterministic [0..1] noise for a salvo of index i, channel k.</summary>
    internal static float Rnd(int i, int k)
    {
        // The sine is scaled up and only its fractional part is kept, giving a value in [0, 1).
        // The same (i, k) always yields the same value.
        double s = Math.Sin(i * 127.1 + k * 311.7) * 43758.5453;
        return (float)(s - Math.Floor(s));
    }

    internal static readonly Avalonia.Media.Color Brand = Avalonia.Media.Color.Parse("#00FFA3");

    // A soft brand glow around text; opacity is the glow's strength.
    static DropShadowEffect Glow(double opacity) => new()
    {
        Color = Avalonia.Media.Color.FromArgb((byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255), Brand.R, Brand.G, Brand.B),
        BlurRadius = 14,
        OffsetX = 0,
        OffsetY = 0,
    };
    static readonly Avalonia.Media.Color InkSoft = Avalonia.Media.Color.Parse("#E8EEEA");
    static readonly Avalonia.Media.Color Zinc300 = Avalonia.Media.Color.Parse("#D4D4D8");
}
