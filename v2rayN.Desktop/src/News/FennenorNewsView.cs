using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.News;

namespace v2rayN.Desktop.Views.News;

/// <summary>
/// The news tab: the loaded items newest first, each with its date, title and linked body. While the
/// tab is on screen everything loaded counts as read.
/// </summary>
public sealed class FennenorNewsView : UserControl
{
    private readonly StackPanel _list = new() { Spacing = 12 };
    private readonly TextBlock _status;
    private FennenorNewsService? _service;
    private bool _onScreen;

    public FennenorNewsView()
    {
        FennenorNewsUi.UseAppFont(this);
        _status = new TextBlock { FontSize = 14, Foreground = FennenorNewsUi.TextSecondary, TextWrapping = TextWrapping.Wrap };
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(32, 56, 32, 32),
                MaxWidth = 640,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = "Новости", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Brushes.White },
                    _status,
                    _list,
                },
            },
        };
        // Opening the tab marks whatever is already loaded as read. Leaving it stops further
        // marking.
        AttachedToVisualTree += (_, _) => { _onScreen = true; MarkSeen(); };
        DetachedFromVisualTree += (_, _) => _onScreen = false;
    }

    /// <summary>Shows the service's state now and on each change.</summary>
    public FennenorNewsView Bind(FennenorNewsService service)
    {
        _service = service;
        // Render touches controls, so each change is posted to the UI thread.
        service.StateChanged += s => Dispatcher.UIThread.Post(() => Render(s));
        Render(service.State);
        return this;
    }

    private void Render(FennenorNewsState s)
    {
        // "Loading" shows only while nothing is loaded yet. After that an error wins, then the
        // empty message. An empty string hides the status.
        _status.Text = s.IsLoading && s.Items.Count == 0 ? "Загрузка…"
            : s.Error ?? (s.Items.Count == 0 ? "Новостей пока нет" : string.Empty);
        _status.IsVisible = _status.Text.Length > 0;
        // The whole list is rebuilt from the state on every change.
        _list.Children.Clear();
        foreach (var item in s.Items)
        {
            _list.Children.Add(BuildItem(item));
        }
        // Items that arrive while the tab is on screen count as read at once.
        if (s.UnreadCount > 0)
        {
            MarkSeen();
        }
    }

    private void MarkSeen()
    {
        // Marks only when on screen, not loading and something is unread. The unread check stops
        // the change that marking raises from marking again.
        if (_service is { } service && _onScreen && service.State is { IsLoading: false, UnreadCount: > 0 })
        {
            service.MarkAllRead();
        }
    }

    private static Control BuildItem(NewsItem item)
    {
        // The out value is not needed here.
        var body = FennenorNewsUi.LinkText(item.Body, FennenorNewsUi.TextSecondary, 14, out _);
        body.LineHeight = 20;
        var head = new StackPanel { Spacing = 4 };
        if (item.Important)
        {
            head.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 2),
                Background = FennenorNewsUi.Hex("#EF4444"),
                Child = new TextBlock { Text = "Важно", FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Brushes.White },
            });
        }
        // A date that fails to parse is shown raw. Invariant culture keeps the dots as separators,
        // in local time.
        var date = FennenorSubscriptionMath.ParseFlexibleUtc(item.CreatedAt)?.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        head.Children.Add(new TextBlock { Text = date ?? item.CreatedAt, FontSize = 12, Foreground = FennenorNewsUi.TextSecondary });
        head.Children.Add(new TextBlock
        {
            Text = item.Title, FontSize = 16, FontWeight = FontWeight.Bold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap,
        });
        head.Children.Add(body);
        return new Border
        {
            Padding = new Thickness(20), CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1),
            Background = FennenorNewsUi.Surface, BorderBrush = FennenorNewsUi.CardBorder, Child = head,
        };
    }
}
