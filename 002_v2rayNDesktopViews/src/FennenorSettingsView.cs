using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ServiceLib.Common;
using ServiceLib.Fennenor;
using ServiceLib.Manager;
using ServiceLib.Resx;

namespace v2rayN.Desktop.Views;

/// <summary>
/// The settings tab: the app's version and the update check. The status line shows the watcher's
/// last offer; the button runs a manual check.
/// </summary>
public sealed class FennenorSettingsView : UserControl
{
    private readonly TextBlock _updateStatus;
    private readonly Button _checkButton;

    public FennenorSettingsView()
    {
        var title = Text(ResUI.FennenorSettingsTitle, "Fennenor.Text.20", "Fennenor.Brush.TextPrimary");
        title.FontWeight = FontWeight.Bold;
        var version = Text($"{ServiceLib.Global.AppName} v{Utils.GetVersionInfo()}", "Fennenor.Text.13", "Fennenor.Brush.TextMuted");
        version.Classes.Add("mono");
        _updateStatus = Text(StatusOf(FennenorUpdateWatcher.Instance.Current), "Fennenor.Text.13", "Fennenor.Brush.TextSecondary");
        _updateStatus.IsVisible = _updateStatus.Text.Length > 0;
        _checkButton = new Button { Content = "Проверить обновления", Padding = new Thickness(16, 8), Margin = new Thickness(0, 4, 0, 0) };
        _checkButton.Classes.Add("fennenor-flat-cta");
        _checkButton.Click += async (_, _) =>
        {
            _checkButton.IsEnabled = false;
            _updateStatus.Text = "Проверяем…";
            _updateStatus.IsVisible = true;
            var offer = await FennenorUpdateWatcher.Instance.CheckNowAsync(AppManager.Instance.Config);
            _updateStatus.Text = StatusOf(offer);
            _updateStatus.IsVisible = true;
            _checkButton.IsEnabled = true;
        };

        var card = new Border
        {
            Padding = new Thickness(20),
            BorderThickness = new Thickness(1),
            Child = new StackPanel { Spacing = 8, Children = { version, _updateStatus, _checkButton } },
        };
        card[!Border.BackgroundProperty] = new DynamicResourceExtension("Fennenor.Brush.Surface");
        card[!Border.BorderBrushProperty] = new DynamicResourceExtension("Fennenor.Brush.CardBorder");
        card[!Border.CornerRadiusProperty] = new DynamicResourceExtension("Fennenor.Radius.16");

        Content = new StackPanel
        {
            Margin = new Thickness(32, 56, 32, 32),
            Spacing = 16,
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children = { title, card },
        };
    }

    private static string StatusOf(FennenorUpdateOffer? offer) =>
        offer is null ? string.Empty : FennenorUpdatePresenter.StatusText(offer);

    private static TextBlock Text(string text, string sizeKey, string brushKey)
    {
        var tb = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        tb[!TextBlock.FontSizeProperty] = new DynamicResourceExtension(sizeKey);
        tb[!TextBlock.ForegroundProperty] = new DynamicResourceExtension(brushKey);
        return tb;
    }
}
