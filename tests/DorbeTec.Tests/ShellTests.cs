using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ServiceLib.Handler;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Freshness;
using ServiceLib.Fennenor.News;
using ServiceLib.Manager;
using ServiceLib.Tests;
using ServiceLib.Models.Configs;
using ServiceLib.Resx;
using ServiceLib.Services;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Views;

namespace DorbeTec.Tests;

public class ShellTests(BackendStandIn backend)
{
    /// <summary>
    /// Gate and s_ready make Setup run once per test run, since all view models share one config.
    /// </summary>
    private static readonly object Gate = new();
    private static bool s_ready;

    /// <summary>
    /// The run's config (the one all view models share, whichever test made one first) with the Fennenor
    /// screens on but the legacy connect tab (the home view has tests of its own). The status bar's freshness
    /// service fetches the server list from the backend stand-in, as the connect tests build it.
    /// </summary>
    private static void Setup(BackendStandIn backend)
    {
        lock (Gate)
        {
            if (s_ready)
            {
                return;
            }
            var config = AppManager.Instance.Config;
            var ux = config.UiItem.FennenorUx;
            (ux.UseConnect, ux.UseServers, ux.UseSettings, ux.UseFreshConnect) = (false, true, true, true);
            // Favourites hold DE-1 and recents hold LV-1; the filter assertions in the servers
            // test rely on these.
            ux.FavoriteServerCodes = ["DE-1"];
            ux.RecentServerCodes = ["LV-1"];
            ux.SelectedServerCode = null; // Auto, whatever an earlier run saved.
            var dir = Directory.CreateTempSubdirectory("fennenor-shell").FullName;
            var (id, tokens, api) = backend.NewApi(dir);
            var freshness = new FennenorFreshnessService(config, new FennenorAccountService(id, tokens, api, dir), api,
                FennenorSubFetchers.ForProgram());
            // Reflection swaps the status bar's private _freshness field. If that field is
            // renamed, the lookup returns null and Setup throws.
            typeof(StatusBarViewModel).GetField("_freshness", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(StatusBarViewModel.Instance, freshness);
            s_ready = true;
        }
    }

    private static void WaitFor(Func<bool> done)
    {
        // Waits up to 300 × 10 ms, about 3 s, pumping UI jobs each turn. The final assert turns a
        // timeout into a failure.
        for (var i = 0; i < 300 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    private FennenorShellView OpenShell()
    {
        Setup(backend);
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return Assert.IsType<FennenorShellView>(window.Content);
    }

    private static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Running jobs after the click lets dispatched updates land before the assertions.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Exactly one ItemsControl may hold a List&lt;FennenorCountryGroup&gt;; a second one makes
    /// Single throw.
    /// </summary>
    private static List<FennenorCountryGroup> Groups(FennenorServersView view) =>
        view.GetVisualDescendants().OfType<ItemsControl>().Select(i => i.ItemsSource).OfType<List<FennenorCountryGroup>>().Single();

    /// <summary>
    /// Each group prints as its country key, or its group name when there is no key, then its row
    /// codes; e.g. ":auto | NL:NL-1".
    /// </summary>
    private static string Layout(FennenorServersView view) =>
        string.Join(" | ", Groups(view).Select(g => $"{g.CountryKey ?? g.GroupName}:{string.Join(",", g.Rows.Select(r => r.IsAuto ? "auto" : r.Code))}"));

    [AvaloniaFact]
    public async Task SettingsFollowTheUpdateWatcherAndSaveTheKillSwitch()
    {
        Setup(backend);
        var config = AppManager.Instance.Config;
        var settings = new FennenorSettingsView();
        new Window { Content = settings }.Show();
        var texts = settings.GetVisualDescendants().OfType<TextBlock>().ToList();
        // Content is an object, so Equals compares it with the label string.
        var download = settings.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Скачать обновление"));

        // The status line repaints from the watcher's offer when the offer changes.
        var offer = await ServiceLib.Fennenor.FennenorUpdateWatcher.Instance.CheckNowAsync(config);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(texts, t => t.IsVisible && t.Text == ServiceLib.Fennenor.FennenorUpdatePresenter.StatusText(offer!));
        // The download button shows only for an Available offer that has a Pc entry.
        Assert.Equal(offer is { Status: ServiceLib.Fennenor.FennenorOfferStatus.Available, Pc: not null }, download.IsVisible);

        var killSwitch = settings.GetVisualDescendants().OfType<ToggleSwitch>().Single();
        // The switch starts off and ends off, leaving the shared config as it was found.
        Assert.False(killSwitch.IsChecked);
        killSwitch.IsChecked = true;
        // LoadConfig reads the saved file, so this proves the change was written, not only held in
        // memory.
        WaitFor(() => ConfigHandler.LoadConfig()?.TunModeItem.KillSwitchEnabled == true);
        killSwitch.IsChecked = false;
        WaitFor(() => ConfigHandler.LoadConfig()?.TunModeItem.KillSwitchEnabled == false);
        Assert.False(config.TunModeItem.KillSwitchEnabled);
    }

    [AvaloniaFact]
    public void ShellBuildsEachTabOnceAndSwitchesBetweenThem()
    {
        var shell = OpenShell();
        var content = shell.FindControl<ContentControl>("conShellContent")!;
        var connect = content.Content;
        // The connect tab's content is the status bar view.
        Assert.IsType<StatusBarView>(connect);

        Click(shell.FindControl<ToggleButton>("navServers")!);
        var servers = Assert.IsType<FennenorServersView>(content.Content);
        Assert.True(shell.FindControl<ToggleButton>("navServers")!.IsChecked);
        Assert.False(shell.FindControl<ToggleButton>("navConnect")!.IsChecked);

        Click(shell.FindControl<ToggleButton>("navSettings")!);
        Assert.IsType<FennenorSettingsView>(content.Content);
        Click(shell.FindControl<ToggleButton>("navNews")!);
        Assert.IsType<v2rayN.Desktop.Views.News.FennenorNewsView>(content.Content);

        Click(shell.FindControl<ToggleButton>("navServers")!);
        // The same instance comes back, so each tab is built once and kept.
        Assert.Same(servers, content.Content);
        Click(shell.FindControl<ToggleButton>("navConnect")!);
        Assert.Same(connect, content.Content);
        Assert.False(shell.FindControl<ToggleButton>("navServers")!.IsChecked);
    }

    [AvaloniaFact]
    public void ServersGroupByCountryAfterTheAutoRowAndFilterFavouritesAndRecent()
    {
        var shell = OpenShell();
        shell.NavigateToServers();
        Dispatcher.UIThread.RunJobs();
        var view = Assert.IsType<FennenorServersView>(shell.FindControl<ContentControl>("conShellContent")!.Content);

        // More than one group means the server list has arrived after the auto row.
        WaitFor(() => Groups(view).Count > 1);
        // The stand-in's list, grouped by country after the auto row; each server shows its load.
        Assert.Equal(":auto | NL:NL-1 | DE:DE-1 | LV:LV-1", Layout(view));
        // Four rows: the auto row and three servers.
        Assert.Equal(4, view.GetVisualDescendants().OfType<Button>().Count(b => b.Classes.Contains("fennenor-server-row")));
        Assert.Equal("75%", Groups(view).Single(g => g.CountryKey == "LV").Rows[0].LoadText);

        // A header folds its country's rows; a second click unfolds them.
        var nlHeader = view.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("fennenor-group-header") && b.IsVisible);
        Click(nlHeader);
        Assert.False(Groups(view).Single(g => g.CountryKey == "NL").IsExpanded);
        Click(view.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("fennenor-group-header") && b.IsVisible));
        Assert.True(Groups(view).Single(g => g.CountryKey == "NL").IsExpanded);

        // Filter order is all, favourites, recent; with Setup's lists that gives DE-1 and LV-1.
        var filters = view.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("fennenor-text-btn")).ToList();
        Click(filters[1]);
        Assert.Equal("DE:DE-1", Layout(view));
        Click(filters[2]);
        Assert.Equal("LV:LV-1", Layout(view));
        Click(filters[0]);
        Assert.StartsWith(":auto | NL:", Layout(view));

        // Picking a row saves its code, puts it first among the recent ones and marks it selected.
        Click(view.GetVisualDescendants().OfType<Button>().First(b => (b.DataContext as FennenorServerRow)?.Code == "DE-1"));
        WaitFor(() => Groups(view).Single(g => g.CountryKey == "DE").Rows[0].IsSelected);
        Assert.Equal("DE-1", AppManager.Instance.Config.UiItem.FennenorUx.SelectedServerCode);
        Assert.Equal("DE-1", AppManager.Instance.Config.UiItem.FennenorUx.RecentServerCodes[0]);
        // Groups[0].Rows[0] is the auto row, which loses its selection.
        Assert.False(Groups(view)[0].Rows[0].IsSelected);
    }

    [AvaloniaFact]
    public void NewsBadgeShowsTheUnreadCountCappedAt99Plus()
    {
        var shell = OpenShell();
        // OnNewsState is private, so it is invoked by reflection.
        var onState = typeof(FennenorShellView).GetMethod("OnNewsState", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var badge = shell.FindControl<Border>("bdgNewsUnread")!;
        var text = shell.FindControl<TextBlock>("txtNewsUnread")!;

        // 150 unread shows "99+", 99 shows "99", and 0 hides the badge.
        onState.Invoke(shell, [new FennenorNewsState([], false, 150, null)]);
        Assert.True(badge.IsVisible);
        Assert.Equal("99+", text.Text);
        onState.Invoke(shell, [new FennenorNewsState([], false, 99, null)]);
        Assert.Equal("99", text.Text);
        onState.Invoke(shell, [new FennenorNewsState([], false, 0, null)]);
        Assert.False(badge.IsVisible);
    }

    [AvaloniaFact]
    public void BannerSlotFollowsTheTurbinePose()
    {
        var shell = OpenShell();
        var raise = typeof(FennenorShellView).GetMethod("RaiseBannerFor", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var slot = shell.FindControl<ContentControl>("conBannerSlot")!;

        raise.Invoke(shell, [FennenorTurbinePose.KillSwitchBlocking]);
        Assert.IsType<FennenorKillSwitchBanner>(slot.Content);
        raise.Invoke(shell, [FennenorTurbinePose.Failed]);
        Assert.StartsWith("Не удалось подключиться", BannerText(Assert.IsType<FennenorFailureBanner>(slot.Content)));
        raise.Invoke(shell, [FennenorTurbinePose.Connected]);
        Assert.Null(slot.Content);

        // A failure the connect path gave a reason for shows that reason.
        typeof(StatusBarViewModel).GetProperty(nameof(StatusBarViewModel.FailureText))!.SetValue(StatusBarViewModel.Instance, ResUI.MsgFennenorSubscriptionInactive);
        raise.Invoke(shell, [FennenorTurbinePose.Failed]);
        Assert.Equal(ResUI.MsgFennenorSubscriptionInactive, BannerText(slot.Content!));
        typeof(StatusBarViewModel).GetProperty(nameof(StatusBarViewModel.FailureText))!.SetValue(StatusBarViewModel.Instance, null);
        static string? BannerText(object banner) => ((Control)banner).GetLogicalDescendants().OfType<TextBlock>().Single().Text;
    }

    [AvaloniaFact]
    public void AppResourcesResolveWithTheTypesTheViewsExpect()
    {
        Setup(backend);
        // A key's type comes from the text before its first dot; e.g. "Text.10.5" maps to "Text",
        // a double.
        var expected = new Dictionary<string, Type>
        {
            ["Brush"] = typeof(IBrush), ["Font"] = typeof(FontFamily), ["Icon"] = typeof(StreamGeometry), ["Logo"] = typeof(IImage),
            ["Radius"] = typeof(CornerRadius), ["Text"] = typeof(double), ["Dim"] = typeof(double), ["Space"] = typeof(double),
            ["Thickness"] = typeof(Thickness), ["Shadow"] = typeof(BoxShadows), ["Flag"] = typeof(IImage),
        };
        // The keys are split on spaces and line breaks.
        var keys = """
            Brush.AppBlack Brush.AppRoot Brush.Brand Brush.CardBorder Brush.CtaText Brush.Divider Brush.Error Brush.PlateDim
            Brush.PlateFace Brush.PlateMuted Brush.Scrim80 Brush.Scrim85 Brush.Sidebar Brush.SidebarBorder Brush.StatusDotOff
            Brush.SuccessBg Brush.Surface Brush.TextDim Brush.TextHint Brush.TextMuted Brush.TextPrimary Brush.TextSecondary
            Brush.TextValue Dim.BannerRowH Dim.HeaderFlagH Dim.HeaderFlagW Dim.LoadGrooveH Dim.ProlongH Dim.SidebarWidth
            Font.Mono Font.Sans Icon.ChevronDown Icon.Copy Icon.CreditCard Icon.FileText Icon.Globe Icon.Headset Icon.Server
            Icon.Shield Icon.Sliders Icon.User Icon.X Icon.Zap Logo.Sbp Logo.TPay Radius.12 Radius.14 Radius.16 Radius.18
            Radius.2 Radius.20 Radius.24 Radius.32 Radius.4 Radius.6 Radius.8 Radius.Pill Shadow.Card Shadow.Modal Space.3
            Text.10 Text.10.5 Text.11 Text.12 Text.13 Text.14 Text.16 Text.18 Text.20 Text.9 Thickness.HeaderToPlate
            Thickness.PlateEdge Thickness.PlateFace Thickness.PlateGutter Thickness.PlateRim Thickness.RowPad
            Flag.NL Flag.DE Flag.MD Flag.LV Flag.IT Flag.FR Flag.EE Flag.USA Flag.AT Flag.US
            """.Split((char[])[' ', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
        // Keys are looked up with the "Fennenor." prefix under the Dark variant. A prefix missing
        // from expected throws instead of being listed.
        var wrong = keys.Where(k => !(Application.Current!.TryFindResource("Fennenor." + k, ThemeVariant.Dark, out var v)
            && v is not null && expected[k[..k.IndexOf('.')]].IsInstanceOfType(v))).ToList();
        Assert.Empty(wrong);
    }
}
