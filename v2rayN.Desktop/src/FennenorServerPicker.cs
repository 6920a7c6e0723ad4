using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace v2rayN.Desktop.Views;

/// <summary>
/// The server list as an overlay over the home screen: a scrim and a sheet hosting the servers
/// view. Esc, the close button or a tap on the scrim closes it.
/// </summary>
public sealed class FennenorServerPicker : UserControl
{
    private readonly ContentControl _host = new();
    private FennenorShellView? _shell;

    public FennenorServerPicker()
    {
        IsVisible = false;

        var scrim = new Border { Background = new SolidColorBrush(Color.Parse("#D9000000")) };
        scrim.PointerPressed += (_, e) =>
        {
            Hide();
            e.Handled = true;
        };

        var close = new Button
        {
            Content = "✕",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8),
        };
        close.Classes.Add("fennenor-dialog-close");
        close.Click += (_, _) => Hide();

        var sheet = new Border
        {
            MaxWidth = 460,
            Margin = new Thickness(10, 40, 10, 10),
            CornerRadius = new CornerRadius(24),
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.Parse("#FF0A0D0B")),
            BorderBrush = new SolidColorBrush(Color.Parse("#1AFFFFFF")),
            BorderThickness = new Thickness(1),
            Child = new Panel { Children = { _host, close } },
        };

        Content = new Panel { Children = { scrim, sheet } };

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Hide();
                e.Handled = true;
            }
        };
        // A pick rebuilds the rows and takes the focused one with it: the picker keeps the focus, so Esc still closes it.
        AddHandler(Button.ClickEvent, (_, _) => Focus(), handledEventsToo: true);
    }

    public void Init(FennenorShellView shell)
    {
        _shell = shell;
    }

    public void Show()
    {
        // The list is built on first show, so the home screen does not pay for it at start.
        if (_host.Content is null && _shell is not null)
        {
            _host.Content = new FennenorServersView(_shell);
        }
        IsVisible = true;
        Focusable = true;
        Focus();
    }

    public void Hide()
    {
        IsVisible = false;
    }
}
