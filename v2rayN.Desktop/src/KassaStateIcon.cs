using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ServiceLib.Fennenor.Account;

namespace v2rayN.Desktop.Views;

/// <summary>The state mark of a payment row: a ring in the state's colour with its sign inside.</summary>
internal sealed class KassaStateIcon : Control
{
    private readonly FennenorPayState _state;

    public KassaStateIcon(FennenorPayState state)
    {
        _state = state;
    }

    /// <summary>
    /// Queued and Provisional share amber. Any state not listed is grey.
    /// </summary>
    private Color Tone => _state switch
    {
        FennenorPayState.Paid => Color.Parse("#00FFA3"),
        FennenorPayState.Queued or FennenorPayState.Provisional => Color.Parse("#FFB800"),
        FennenorPayState.Failed => Color.Parse("#EF4444"),
        FennenorPayState.Refund => Color.Parse("#60A5FA"),
        _ => Color.Parse("#A1A1AA"),
    };

    public override void Render(DrawingContext ctx)
    {
        // The mark is square and uses the smaller side. A zero or negative size draws nothing.
        var size = Math.Min(Bounds.Width, Bounds.Height);
        if (size <= 0)
        {
            return;
        }

        var tone = Tone;
        var c = new Point(size / 2, size / 2);
        // Minus 1 keeps the 1-wide outline inside the bounds.
        var r = size / 2 - 1;
        // The ring uses the tone at two alphas: 0x1A for the fill and 0x66 for the outline.
        ctx.DrawEllipse(new SolidColorBrush(Color.FromArgb(0x1A, tone.R, tone.G, tone.B)),
            new Pen(new SolidColorBrush(Color.FromArgb(0x66, tone.R, tone.G, tone.B)), 1), c, r, r);

        // Stroke width scales with size but never drops below 1.5. At 32 it is 2; at 16 it is 1.5.
        var pen = new Pen(new SolidColorBrush(tone), Math.Max(1.5, size / 16), lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        // Signs are laid out on a 32-unit grid. At 24 px one unit is 0.75.
        var u = size / 32;
        switch (_state)
        {
            case FennenorPayState.Paid:
                ctx.DrawLine(pen, new Point(10 * u, 16.5 * u), new Point(14 * u, 20.5 * u));
                ctx.DrawLine(pen, new Point(14 * u, 20.5 * u), new Point(22 * u, 12 * u));
                break;
            case FennenorPayState.Failed:
                ctx.DrawLine(pen, new Point(11 * u, 11 * u), new Point(21 * u, 21 * u));
                ctx.DrawLine(pen, new Point(21 * u, 11 * u), new Point(11 * u, 21 * u));
                break;
            case FennenorPayState.Refund:
                ctx.DrawLine(pen, new Point(21 * u, 16 * u), new Point(11 * u, 16 * u));
                ctx.DrawLine(pen, new Point(11 * u, 16 * u), new Point(15 * u, 12 * u));
                ctx.DrawLine(pen, new Point(11 * u, 16 * u), new Point(15 * u, 20 * u));
                break;
            case FennenorPayState.Other:
                ctx.DrawLine(pen, new Point(16 * u, 10 * u), new Point(16 * u, 17 * u));
                ctx.DrawEllipse(new SolidColorBrush(tone), null, new Point(16 * u, 21.5 * u), 1.2 * u, 1.2 * u);
                break;
            // Covers every state without its own case, including Queued and Provisional.
            default:
                // Pending, queued, provisional: a clock.
                ctx.DrawLine(pen, c, new Point(16 * u, 10 * u));
                ctx.DrawLine(pen, c, new Point(20.5 * u, 18 * u));
                break;
        }
    }
}
