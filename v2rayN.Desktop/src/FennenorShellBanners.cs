using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace v2rayN.Desktop.Views;

/// <summary>The shell's top banner while the kill switch blocks traffic.</summary>
public sealed class FennenorKillSwitchBanner : UserControl
{
    public FennenorKillSwitchBanner()
    {
        Content = FennenorBannerRow.Build("Fennenor.Icon.Shield",
            "Kill Switch блокирует трафик: VPN не подключён, интернет закрыт до подключения");
    }
}

/// <summary>The shell's top banner after a connection failed: the reason given, else the generic text.</summary>
public sealed class FennenorFailureBanner : UserControl
{
    public FennenorFailureBanner()
    {
        // Starts with the generic text, so the banner is never blank before a reason arrives.
        ShowReason(null);
    }

    /// <summary>
    /// Only null falls back to the generic text. An empty reason is shown as an empty line.
    /// </summary>
    public void ShowReason(string? reason) => Content = FennenorBannerRow.Build("Fennenor.Icon.Zap",
        reason ?? "Не удалось подключиться. Попробуйте другой сервер или повторите попытку");
}

/// <summary>The row both banners share: an error-coloured strip with an icon and one line of text.</summary>
internal static class FennenorBannerRow
{
    /// <summary>
    /// iconKey must name a geometry resource. It is looked up dynamically, like the brushes.
    /// </summary>
    public static Control Build(string iconKey, string text)
    {
        var icon = new Path { Classes = { "fennenor-licon" } };
        icon[!Shape.StrokeProperty] = new DynamicResourceExtension("Fennenor.Brush.Error");
        icon[!Path.DataProperty] = new DynamicResourceExtension(iconKey);
        var label = new TextBlock
        {
            Text = text,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        label[!TextBlock.FontSizeProperty] = new DynamicResourceExtension("Fennenor.Text.13");
        label[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Fennenor.Brush.TextPrimary");
        // The 24×24 canvas matches the icons' coordinate space. The Viewbox scales it down to
        // 18×18.
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0),
            Children =
            {
                new Viewbox { Width = 18, Height = 18, Child = new Canvas { Width = 24, Height = 24, Children = { icon } } },
                label,
            },
        };
        // A fixed translucent red fill with only a bottom border in the error brush.
        var strip = new Border { Background = new SolidColorBrush(Color.Parse("#33FF5757")), Child = row };
        strip[!Border.BorderBrushProperty] = new DynamicResourceExtension("Fennenor.Brush.Error");
        strip.BorderThickness = new Thickness(0, 0, 0, 1);
        return strip;
    }
}
