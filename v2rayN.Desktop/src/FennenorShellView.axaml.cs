using System;
using System.CodeDom.Compiler;
using System.Globalization;
using System.Net.Http;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Journal;
using ServiceLib.Fennenor.News;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Resx;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Views.News;

namespace v2rayN.Desktop.Views;

public partial class FennenorShellView : UserControl
{
    private readonly MainWindow? _owner;
    private Control? _slotConnect;
    private ProfilesView? _slotServers;
    private Control? _slotProfile;
    private Control? _slotSettings;
    /// <summary>Наш экран списка серверов; подменяет ProfilesView при флаге `ux.useServers`.</summary>
    private Control? _fennenorServers;

    // News: сервис, панель новостей и модалка важной новости.
    private FennenorNewsService? _news;
    private FennenorNewsView? _slotNews;

    private readonly FennenorKillSwitchBanner _bannerKillSwitch = new();
    private readonly FennenorFailureBanner _bannerFailure = new();
    private bool _newsWasLoading = true;

    public FennenorShellView()
    {
        InitializeComponent();
    }
    public FennenorShellView(MainWindow owner) : this()
    {
        _owner = owner;
        txtVersion.Text = "v" + Utils.GetVersionInfo();

        // Status dot from connection state.
        StatusBarViewModel.Instance.WhenAnyValue(x => x.IsConnected)
            .Subscribe(connected =>
            {
                // IsConnected can change on any thread. The brush is applied inline when already
                // on the UI thread, otherwise it is posted there.
                void Apply()
                {
                    ellStatusDot.Fill = connected
                        ? ResolveBrush("Fennenor.Brush.Brand")
                        : ResolveBrush("Fennenor.Brush.StatusDotOff");
                }

                if (Dispatcher.UIThread.CheckAccess())
                {
                    Apply();
                    return;
                }
                Dispatcher.UIThread.Post(Apply);
            });

        // Nav clicks → swap content to a slot.
        navConnect.Click += (_, _) => Select(navConnect, SlotConnect);
        navServers.Click += (_, _) => Select(navServers, SlotServers);
        navProfile.Click += (_, _) => Select(navProfile, SlotProfile);
        navSettings.Click += (_, _) => Select(navSettings, SlotSettings);
        navNews.Click += (_, _) => Select(navNews, SlotNews);
        // Поддержка — превью: ведёт на профиль и открывает поддержку.
        navSupport.Click += (_, _) => NavigateToSupport();

        // Persistent Fennenor banner — observes merged TurbinePose.
        // While KillSwitch is Blocked we want the persistent banner visible
        // even if the Connect view is not currently rendered.
        ReactiveUI.Primitives.LinqExtensions.ObserveOn(StatusBarViewModel.Instance.WhenAnyValue(x => x.TurbinePose),
                RxSchedulers.MainThreadScheduler)
            .Subscribe(RaiseBannerFor);

        // The Connect button is checked in XAML, so the initial content must match it without
        // going through Select.
        conShellContent.Content = SlotConnect();

        // Connect-экран — первый экран; готовность репортится поэкранно.
        FennenorUiJournal.Ui("home", "home_ready");
        StartNews();
    }

    /// <summary>
    /// Kill-switch blocking is checked before failure, so a pose that renders both shows the
    /// kill-switch banner.
    /// </summary>
    private void RaiseBannerFor(FennenorTurbinePose pose)
    {
        Control? target = null;
        if (FennenorTurbinePolicy.RendersKillSwitchBlocking(pose))
        {
            target = _bannerKillSwitch;
        }
        else if (FennenorTurbinePolicy.RendersFailed(pose))
        {
            _bannerFailure.ShowReason(StatusBarViewModel.Instance.FailureText);
            target = _bannerFailure;
        }

        // A pose that renders neither clears the slot. Reassigning the same instance is skipped so
        // a repeated pose does not reattach the control.
        if (!ReferenceEquals(conBannerSlot.Content, target))
        {
            conBannerSlot.Content = target;
        }
    }

    private void Select(ToggleButton button, Func<Control> slotFactory)
    {
        button.IsChecked = true;
        foreach (var other in new[] { navConnect, navServers, navProfile, navSettings, navSupport, navNews })
        {
            if (!ReferenceEquals(other, button))
            {
                other.IsChecked = false;
            }
        }

        // Любой пункт меню закрывает экраны-модалки и переключает раздел.
        CloseOpenModals();

        conShellContent.Content = slotFactory();
        // The servers report checks the content after the swap, so it has to run after this
        // assignment.
        ReportScreenReady(button);
    }

    /// <summary>UI-репорт «экран готов».</summary>
    private void ReportScreenReady(ToggleButton button)
    {
        if (ReferenceEquals(button, navConnect))
        {
            FennenorUiJournal.Ui("home", "home_ready");
        }
        else if (ReferenceEquals(button, navServers) && conShellContent.Content is FennenorServersView servers)
        {
            servers.ReportReady();
        }
        else if (ReferenceEquals(button, navNews) && _news is { State.IsLoading: false })
        {
            FennenorUiJournal.Ui("news", "news_ready");
        }
    }

    /// <summary>Закрывает открытые в слотах экраны-модалки при смене пункта меню.</summary>
    private void CloseOpenModals()
    {
        // The news slot and the Fennenor servers view are not in this list, so only these four
        // slots get their modals closed.
        foreach (var slot in new Control?[] { _slotConnect, _slotServers, _slotProfile, _slotSettings })
        {
            if (slot is IFennenorModalHost host)
            {
                host.CloseModals();
            }
        }
    }

    /// <summary>
    /// Slots are built once and cached, so a UseConnect flag change takes effect only for a slot
    /// not yet built.
    /// </summary>
    private Control SlotConnect() => _slotConnect ??= BuildConnectSlot();
    private Control BuildConnectSlot()
    {
        // Flag on → Fennenor home view; flag off keeps the legacy StatusBarView.
        if (AppManager.Instance.Config.UiItem.FennenorUx.UseConnect)
        {
            return new DorbeTecHomeView(this);
        }
        return new StatusBarView();
    }
    /// <summary>
    /// Список серверов. Флаг выключен — старый <see cref="ProfilesView"/>.
    /// Флаг включён — наш <see cref="FennenorServersView"/>; старый список живёт внутри
    /// скрытым источником (его подписки/выбор используются при подключении).
    /// </summary>
    private Control SlotServers()
    {
        // The legacy ProfilesView is always created, even when the Fennenor list is shown, because
        // ServersViewModel reads its view model for selection and subscriptions.
        _slotServers ??= new ProfilesView(_owner);
        if (AppManager.Instance.Config.UiItem.FennenorUx.UseServers)
        {
            return _fennenorServers ??= new FennenorServersView(this);
        }
        return _slotServers;
    }

    /// <summary>Legacy profiles VM — source of truth for selection/subscriptions even when Fennenor view is on.</summary>
    public ProfilesViewModel ServersViewModel => (_slotServers ??= new ProfilesView(_owner)).ViewModel!;

    /// <summary>Переход на наш экран серверов (например, из баннера о превышении лимита устройств).</summary>
    public void NavigateToServers() => Select(navServers, SlotServers);

    public void NavigateToConnect() => Select(navConnect, SlotConnect);
    public void NavigateToProfile() => Select(navProfile, SlotProfile);

    /// <summary>
    /// «Помощь и поддержка» — превью: ведёт на профиль и открывает в нём поддержку.
    /// </summary>
    public void NavigateToSupport()
    {
        // Navigating first makes the profile slot exist and be visible, so the second lookup
        // returns that cached instance.
        NavigateToProfile();
        if (SlotProfile() is FennenorProfileView profile)
        {
            profile.OpenSupport();
        }
    }
    private Control SlotProfile() => _slotProfile ??= BuildProfileSlot();
    private Control BuildProfileSlot()
    {
        // Fennenor-профиль; при выключенном флаге — заглушка.
        if (AppManager.Instance.Config.UiItem.FennenorUx.UseProfile)
        {
            return new FennenorProfileView();
        }
        // When UseProfile is off, NavigateToSupport finds a placeholder here and does nothing
        // beyond switching tabs.
        return BuildPlaceholder(ResUI.menuSubscription);
    }
    private Control SlotSettings() => _slotSettings ??= BuildSettingsSlot();
    private Control BuildSettingsSlot()
    {
        // Fennenor-настройки; при выключенном флаге — заглушка с переходом в старые настройки.
        if (AppManager.Instance.Config.UiItem.FennenorUx.UseSettings)
        {
            return new FennenorSettingsView();
        }
        return BuildPlaceholder(ResUI.menuSetting, ResUI.menuOptionSetting, () =>
        {
            // Options open as the saved config file in the system's editor.
            _owner?.ViewModel?.OptionSettingCmd?.Execute().Subscribe();
        });
    }

    /// <summary>Fennenor-flavoured placeholder with optional CTA.</summary>
    private Control BuildPlaceholder(string header, string? ctaText = null, Action? onCta = null)
    {
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 16
        };
        stack.Children.Add(new TextBlock
        {
            Text = header,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 24,
            FontWeight = FontWeight.SemiBold,
            FontFamily = ResolveFont("Fennenor.Font.Sans"),
            Foreground = ResolveBrush("Fennenor.Brush.TextPrimary")
        });
        stack.Children.Add(new TextBlock
        {
            Text = "—",
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 16,
            Foreground = ResolveBrush("Fennenor.Brush.TextMuted")
        });
        if (ctaText is not null)
        {
            var btn = new Button
            {
                Content = ctaText,
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(20, 10),
                CornerRadius = new CornerRadius(14),
                Background = ResolveBrush("Fennenor.Brush.Brand"),
                Foreground = ResolveBrush("Fennenor.Brush.CtaText"),
                FontFamily = ResolveFont("Fennenor.Font.Sans"),
                FontWeight = FontWeight.SemiBold
            };
            btn.Click += (_, _) => onCta?.Invoke();
            stack.Children.Add(btn);
        }
        return new Border { Background = ResolveBrush("Fennenor.Brush.AppRoot"), Child = stack };
    }

    /// <summary>
    /// If the key is missing or the resource has the wrong type, this returns null and the property
    /// stays unset.
    /// </summary>
    private IBrush? ResolveBrush(string key)
    {
        return this.TryFindResource(key, out var v) && v is IBrush b ? b : null;
    }
    private FontFamily? ResolveFont(string key)
    {
        return this.TryFindResource(key, out var v) && v is FontFamily f ? f : null;
    }

    /// <summary>Сервис новостей; создаётся при первом обращении.</summary>
    public FennenorNewsService News => _news ??= BuildNewsService();

    private static FennenorNewsService BuildNewsService()
    {
        var configPath = Utils.GetConfigPath("");
        var api = FennenorApiClient.CreateDefault(
            new FennenorTokenStore(configPath, null),
            new FennenorDeviceId(configPath, null, null));
        return new FennenorNewsService(ct => api.NewsAsync(ct), new FennenorFileNewsMarks(configPath), null);
    }

    /// <summary>Подменяет сервис новостей (до первого обращения к нему).</summary>
    public void UseNews(FennenorNewsService service)
    {
        _news = service;
    }

    private void StartNews()
    {
        var news = News;
        // StateChanged may be raised off the UI thread, so each handler call is posted to the
        // dispatcher. The current state is then applied directly, since the constructor runs on
        // the UI thread.
        news.StateChanged += s => Dispatcher.UIThread.Post(() => OnNewsState(s));
        OnNewsState(news.State);
        // Fire-and-forget load; its result comes back through StateChanged.
        _ = news.LoadAsync(default);
    }

    public void NavigateToNews() => Select(navNews, SlotNews);

    private Control SlotNews()
    {
        if (_slotNews is null)
        {
            _slotNews = new FennenorNewsView();
            _slotNews.Bind(News);
        }
        return _slotNews;
    }

    private void OnNewsState(FennenorNewsState s)
    {
        // Экран новостей открыт и загрузка только что закончилась — репорт готовности.
        if (!s.IsLoading && _slotNews is not null && ReferenceEquals(conShellContent.Content, _slotNews) && _newsWasLoading)
        {
            FennenorUiJournal.Ui("news", "news_ready");
        }
        // This is recorded after the check above so the next state is compared with this one.
        _newsWasLoading = s.IsLoading;

        bdgNewsUnread.IsVisible = s.UnreadCount > 0;
        // Example: 0 gives an empty text with the badge hidden, 7 gives "7", 150 gives "99+".
        // InvariantCulture keeps the digits the same under any UI culture.
        txtNewsUnread.Text = s.UnreadCount > 99
            ? "99+"
            : s.UnreadCount > 0 ? s.UnreadCount.ToString(CultureInfo.InvariantCulture) : string.Empty;

        // Only one important item is on screen at a time. Another one waits until Dismissed clears
        // the slot and a later state change runs this check again.
        if (conNewsModal.Content is null)
        {
            var important = News.UnshownImportant();
            if (important is { Count: > 0 })
            {
                ShowImportant(important[0]);
            }
        }
    }

    private void ShowImportant(NewsItem item)
    {
        var modal = new FennenorImportantNewsModal(item);
        // The item is marked as shown only on dismissal, so one closed without dismissing can come
        // back on the next state change.
        modal.Dismissed += m =>
        {
            News.MarkImportantShown(m.Item.Id);
            conNewsModal.Content = null;
        };
        conNewsModal.Content = modal;
    }

    /// <summary>Открытая модалка важной новости, если есть.</summary>
    public FennenorImportantNewsModal? ImportantNewsModal => conNewsModal.Content as FennenorImportantNewsModal;
}
