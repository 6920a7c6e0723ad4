/*
 * Builds a modal for one news item. The modal has a dimmed backdrop with a centred card, and the
 * card holds a close button, a red pill, the title, the body with clickable links, and a confirm
 * button. The close button, the confirm button and a press on the backdrop all call Dismiss.
 * Dismiss raises Dismissed once and never removes the control itself, so a subscriber must take it
 * off screen. Theme brushes, the font, icons and link detection all come from FennenorNewsUi.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ServiceLib.Fennenor.News;

namespace v2rayN.Desktop.Views.News;

/// <summary>
/// The important-news modal: a dim overlay with a dark card holding a 24×24 close button, the "Важно" pill, the title,
/// the body with underlined accent links and a "Понятно" button. A click on the backdrop dismisses it as well.
/// </summary>
public sealed class FennenorImportantNewsModal : UserControl
{
    /// <summary>
    /// The card is kept as a field so the backdrop's Child and the card's pointer handler refer to
    /// the same border.
    /// </summary>
    private readonly Border _card;
    /// <summary>
    /// Set by the first Dismiss so that later clicks, such as a double click on the confirm button,
    /// cannot raise Dismissed again.
    /// </summary>
    private bool _gone;

    public FennenorImportantNewsModal(NewsItem item)
    {
        Item = item;
        FennenorNewsUi.UseAppFont(this);

        Button closeX = new()
        {
            Name = "btnNewsClose", Width = 24, Height = 24, Padding = new Thickness(0),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Content = FennenorNewsUi.Glyph(FennenorNewsUi.IconClose, FennenorNewsUi.TextSecondary, 24),
        };
        AutomationProperties.SetName(closeX, "Закрыть");
        closeX.Click += (_, _) => Dismiss();

        Button ok = new()
        {
            Name = "btnNewsOk", Height = 48, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(12), Background = FennenorNewsUi.Brand, BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 24, 0, 0),
            Content = new TextBlock
            {
                Text = "Понятно", FontSize = 16, FontWeight = FontWeight.Bold, Foreground = FennenorNewsUi.AppRoot,
            },
        };
        ok.Click += (_, _) => Dismiss();

        // LinkText returns the body as runs, with each detected link underlined in Brand. The
        // ranges it reports are [Start, End) character offsets into item.Body, in the order they
        // were found.
        Body = FennenorNewsUi.LinkText(item.Body, FennenorNewsUi.TextSecondary, 14, out IReadOnlyList<(int Start, int End, string Url)> links);
        Body.Name = "txtImportantBody";
        Body.LineHeight = 20;
        Body.TextAlignment = TextAlignment.Center;
        Body.Margin = new Thickness(0, 12, 0, 0);
        // Exposes the same ranges the TextBlock's click handler uses, so LinkPoint can turn a
        // range into a point on Body and LinkAt can turn it back into a URL.
        Links = links;

        StackPanel content = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
        content.Children.Add(closeX);
        content.Children.Add(new Border // the "Важно" pill
        {
            Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(8), Background = FennenorNewsUi.Hex("#EF4444"),
            Padding = new Thickness(12, 4),
            Child = new TextBlock { Text = "Важно", FontSize = 12, FontWeight = FontWeight.Bold, Foreground = Brushes.White },
        });
        content.Children.Add(new TextBlock
        {
            Text = item.Title, FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Brushes.White,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 16, 0, 0),
        });
        content.Children.Add(Body);
        content.Children.Add(ok);

        _card = new Border
        {
            Name = "bdNewsCard", Margin = new Thickness(24, 0), MaxWidth = 400,
            CornerRadius = new CornerRadius(20), Background = FennenorNewsUi.Surface,
            Padding = new Thickness(24), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = content,
        };
        // the card swallows its own clicks so that only clicks on the dim backdrop dismiss the modal.
        _card.PointerPressed += (_, e) => e.Handled = true;

        Border dim = new()
        {
            Name = "bdNewsDim",
            Background = new SolidColorBrush(Color.FromArgb(179, 0, 0, 0)), // rgba(0,0,0,.70)
            Child = _card,
        };
        // A press inside the card bubbles up to this border only after the card's handler has set
        // Handled. So the check lets only presses that land on the dim area itself reach Dismiss.
        dim.PointerPressed += (_, e) => { if (!e.Handled) { e.Handled = true; Dismiss(); } }; // backdrop click dismisses
        Content = dim;
    }

    public NewsItem Item { get; }

    public TextBlock Body { get; }

    public IReadOnlyList<(int Start, int End, string Url)> Links { get; }

    /// <summary>
    /// Raised at most once per instance, with the modal as the argument, whichever control
    /// triggered it.
    /// </summary>
    public event Action<FennenorImportantNewsModal>? Dismissed;

    public void Dismiss()
    {
        if (_gone)
        {
            return;
        }

        _gone = true;
        Dismissed?.Invoke(this);
    }
}
