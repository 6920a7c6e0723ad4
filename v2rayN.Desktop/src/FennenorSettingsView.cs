/*
 * Builds the settings card in code and keeps it in step with the update watcher. The constructor
 * subscribes to the offer-changed event, and each change repaints the status line and the download
 * button on the UI thread. The download button runs a one-off update service that reports in three
 * ways: a handoff with the package path, plain status text, and a percentage progress. A local
 * finished flag stops late reports from overwriting the final line. The kill switch writes
 * straight into the shared config and saves it on each toggle.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using ServiceLib.Common;
using ServiceLib.Events;
using ServiceLib.Fennenor;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Resx;

namespace v2rayN.Desktop.Views;

/// <summary>
/// The settings tab: the app's version, the update check and download, and the kill switch. The
/// status line follows the watcher's offer; the buttons run a manual check and, when an update is
/// available, its download.
/// </summary>
public sealed class FennenorSettingsView : UserControl
{
    private readonly TextBlock _updateStatus;
    private readonly Button _checkButton;
    private readonly Button _downloadButton;
    private readonly TextBlock _downloadStatus;

    public FennenorSettingsView()
    {
        var config = AppManager.Instance.Config;
        var title = Text(ResUI.FennenorSettingsTitle, "Fennenor.Text.20", "Fennenor.Brush.TextPrimary");
        title.FontWeight = FontWeight.Bold;
        var version = Text($"{ServiceLib.Global.AppName} v{Utils.GetVersionInfo()}", "Fennenor.Text.13", "Fennenor.Brush.TextMuted");
        version.Classes.Add("mono");
        _updateStatus = Text(string.Empty, "Fennenor.Text.13", "Fennenor.Brush.TextSecondary");
        _checkButton = new Button { Content = "Проверить обновления", Padding = new Thickness(16, 8), Margin = new Thickness(0, 4, 0, 0) };
        _checkButton.Classes.Add("fennenor-flat-cta");
        _checkButton.Click += async (_, _) =>
        {
            // The button stays disabled until the check returns, so repeated clicks cannot start
            // overlapping checks.
            _checkButton.IsEnabled = false;
            _updateStatus.Text = "Проверяем…";
            _updateStatus.IsVisible = true;
            // The watcher's offer changes with the check; the status line repaints from it.
            await FennenorUpdateWatcher.Instance.CheckNowAsync(config);
            _checkButton.IsEnabled = true;
        };
        _downloadButton = new Button { Content = "Скачать обновление", Padding = new Thickness(16, 8) };
        _downloadButton.Classes.Add("fennenor-flat-cta");
        _downloadButton.Click += async (_, _) => await DownloadAsync(config);
        _downloadStatus = Text(string.Empty, "Fennenor.Text.13", "Fennenor.Brush.TextSecondary");
        _downloadStatus.IsVisible = false;
        RepaintOffer();
        // The event's thread is not assumed, so the repaint is posted to the UI thread, where the
        // controls may be changed.
        AppEvents.FennenorUpdateOfferChanged.AsObservable().Subscribe(_ => Dispatcher.UIThread.Post(RepaintOffer));

        var killSwitch = new ToggleSwitch { Content = "Kill Switch", IsChecked = config.TunModeItem.KillSwitchEnabled };
        killSwitch.IsCheckedChanged += async (_, _) =>
        {
            // IsChecked is a nullable bool, and comparing it with true turns an indeterminate
            // state into false.
            config.TunModeItem.KillSwitchEnabled = killSwitch.IsChecked == true;
            await ConfigHandler.SaveConfig(config);
        };

        var card = new Border
        {
            Padding = new Thickness(20),
            BorderThickness = new Thickness(1),
            Child = new StackPanel { Spacing = 8, Children = { version, _updateStatus, _checkButton, _downloadButton, _downloadStatus, killSwitch } },
        };
        // Dynamic resource bindings make the card follow theme changes without being rebuilt.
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

    /// <summary>The watcher's offer: its status line, and the download while an update is available.</summary>
    private void RepaintOffer()
    {
        var offer = FennenorUpdateWatcher.Instance.Current;
        _updateStatus.Text = StatusOf(offer);
        // An empty status, as for a null offer, hides the line instead of leaving a blank gap.
        _updateStatus.IsVisible = _updateStatus.Text.Length > 0;
        // The button needs both an Available status and a non-null Pc entry, so an available offer
        // without Pc keeps it hidden.
        _downloadButton.IsVisible = offer is { Status: FennenorOfferStatus.Available, Pc: not null };
    }

    /// <summary>
    /// The interactive update run: the check, the download over the roads and its size and SHA-256
    /// check. A verified package is only shown where it lies; nothing here installs it.
    /// </summary>
    private async Task DownloadAsync(ServiceLib.Models.Configs.Config config)
    {
        _downloadButton.IsEnabled = false;
        var finished = false;
        string? package = null;
        void Show(string text)
        {
            // Reports posted to the UI thread can arrive after the final line is written; once
            // finished is set, Show drops them.
            if (finished) return;
            _downloadStatus.Text = text;
            _downloadStatus.IsVisible = true;
        }

        // A handoff call only records the decoded path and writes nothing on screen; any other
        // text is queued for display.
        var service = new FennenorUpdateService(config, (handoff, text) =>
        {
            // The handoff carries the verified package's path, URL-encoded, for the launcher.
            if (handoff) package = Uri.UnescapeDataString(text);
            else Dispatcher.UIThread.Post(() => Show(text));
            return Task.CompletedTask;
        })
        {
            // Progress<int> captures the UI context it is created on, so percentage reports reach
            // Show on that thread.
            DownloadProgress = new Progress<int>(percent => Show($"{ResUI.FennenorUpdateDownloading} {percent}%")),
        };
        var outcome = await service.CheckAsync(false);
        // The ready line needs both the Downloaded outcome and a recorded path; Downloaded without
        // a handoff falls through to the presenter's failure text.
        Show(outcome == FennenorUpdateRunOutcome.Downloaded && package is not null
            ? $"{ResUI.FennenorUpdateReady}: {package}"
            : FennenorUpdatePresenter.FailureText(outcome));
        finished = true;
        _downloadButton.IsEnabled = true;
    }

    private static string StatusOf(FennenorUpdateOffer? offer) =>
        offer is null ? string.Empty : FennenorUpdatePresenter.StatusText(offer);

    private static TextBlock Text(string text, string sizeKey, string brushKey)
    {
        var tb = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        // The indexer with the ! operator binds the property to the resource key rather than
        // copying its current value.
        tb[!TextBlock.FontSizeProperty] = new DynamicResourceExtension(sizeKey);
        tb[!TextBlock.ForegroundProperty] = new DynamicResourceExtension(brushKey);
        return tb;
    }
}
