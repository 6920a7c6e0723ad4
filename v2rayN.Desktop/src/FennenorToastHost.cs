using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace v2rayN.Desktop.Views;

/// <summary>
/// Success gets a green border and text. Any other kind gets the white Info look.
/// </summary>
public enum FennenorToastKind
{
    Info,
    Success,
}

/// <summary>
/// Short notices over the main window: one at a time, on the window's overlay layer, gone after
/// a few seconds.
/// </summary>
public static class FennenorToastHost
{
    private static readonly TimeSpan ShowFor = TimeSpan.FromSeconds(3);
    private static Border? _current;
    private static DispatcherTimer? _timer;

    /// <summary>Shows the text; false when there is no window to show it on.</summary>
    public static bool TryShow(string text, FennenorToastKind kind)
    {
        // Off the UI thread the call re-posts itself and returns true before knowing whether a
        // window exists.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => TryShow(text, kind));
            return true;
        }

        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window is null || OverlayLayer.GetOverlayLayer(window) is not { } layer)
        {
            return false;
        }

        // The previous toast and its timer go first, so only one toast exists. Otherwise the old
        // timer's tick would hide the new toast early.
        Hide();
        var toast = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#F20D1210")),
            BorderBrush = new SolidColorBrush(Color.Parse(kind == FennenorToastKind.Success ? "#6600FFA3" : "#33FFFFFF")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 10),
            Margin = new Thickness(24),
            MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.Parse(kind == FennenorToastKind.Success ? "#00FFA3" : "#FFFFFF")),
            },
        };
        // NaN means auto width, capped by MaxWidth 420.
        toast.Width = double.NaN;
        layer.Children.Add(toast);
        // The window's client size, as the layer has no size before its first layout.
        var size = window.ClientSize;
        // Measured against the client size so it can be centred. For example, 800 wide with a
        // 300-wide toast gives left 250. DesiredSize includes the 24 margin, which leaves that gap
        // at the bottom. Max(0, …) keeps an oversized toast on screen.
        toast.Measure(size);
        Canvas.SetLeft(toast, Math.Max(0, (size.Width - toast.DesiredSize.Width) / 2));
        Canvas.SetTop(toast, Math.Max(0, size.Height - toast.DesiredSize.Height));
        _current = toast;
        _timer = new DispatcherTimer { Interval = ShowFor };
        _timer.Tick += (_, _) => Hide();
        _timer.Start();
        return true;
    }

    /// <summary>
    /// Safe to call with no toast showing.
    /// </summary>
    private static void Hide()
    {
        _timer?.Stop();
        _timer = null;
        if (_current?.Parent is Panel parent)
        {
            parent.Children.Remove(_current);
        }
        _current = null;
    }
}
