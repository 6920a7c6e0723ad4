using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace v2rayN.Desktop.Views;

/// <summary>
/// Paints the parts the subscription cards share (home card and pro card): progress, status,
/// devices and days-left badges.
/// </summary>
public static class FennenorCardPaint
{
    private static readonly Color Brand = Color.Parse("#00FFA3");
    private static readonly Color Amber = Color.Parse("#FFB800");
    private static readonly Color Muted = Color.Parse("#71717A");
    private static readonly Color Danger = Color.Parse("#EF4444");

    private static SolidColorBrush Solid(Color c, byte alpha = 0xFF) => new(Color.FromArgb(alpha, c.R, c.G, c.B));

    /// <summary>
    /// Fills the track by the elapsed share of the period; the dot sits at the end of the fill.
    /// Low time (hours shown) paints amber, an inactive plan grey.
    /// </summary>
    public static void PaintProgress(Border track, Border bar, Ellipse dot, double progress, bool isActive,
        bool showHours, bool isTrial)
    {
        var share = double.IsNaN(progress) ? 0 : Math.Clamp(progress, 0, 1);
        var width = track.Bounds.Width;
        var fill = isActive ? (showHours && !isTrial ? Amber : Brand) : Muted;
        bar.Background = Solid(fill);
        bar.Width = width * share;
        dot.Fill = Solid(fill);
        dot.IsVisible = isActive && width > 0;
        dot.Margin = new Thickness(Math.Max(0, width * share - dot.Width / 2), 0, 0, 0);
    }

    /// <summary>The status badge: hidden without a status; active, trial or inactive look.</summary>
    public static void PaintStatusBadge(Border badge, TextBlock text, bool hasStatus, bool isActive, bool isTrial)
    {
        badge.IsVisible = hasStatus;
        if (!hasStatus)
        {
            return;
        }

        var color = !isActive ? Danger : isTrial ? Amber : Brand;
        text.Text = !isActive ? "НЕАКТИВНА" : isTrial ? "ПРОБНЫЙ" : "АКТИВНА";
        text.Foreground = Solid(color);
        badge.Background = Solid(color, 0x1A);
        badge.BorderBrush = Solid(color, 0x4D);
    }

    /// <summary>Devices in use out of the seats; a limit of 0 (unknown) shows the count alone.</summary>
    public static void PaintDevicesBadge(TextBlock text, int count, int limit, bool isActive, int? devicesMax)
    {
        var seats = limit > 0 ? limit : devicesMax ?? 0;
        text.Text = seats > 0
            ? $"{count}/{seats} УСТР."
            : $"{count} УСТР.";
        text.Foreground = Solid(isActive ? Brand : Muted);
    }

    /// <summary>The days-left badge: brand while days are shown, amber in the last hours, grey when inactive.</summary>
    public static void PaintDaysBadge(Border badge, TextBlock text, bool isActive, bool showHours)
    {
        var color = !isActive ? Muted : showHours ? Amber : Brand;
        text.Foreground = Solid(color);
        badge.Background = Solid(color, 0x14);
        badge.BorderBrush = Solid(color, 0x33);
    }
}
