using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ReactiveUI;
using System.Reactive.Linq;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Journal;
using ServiceLib.Manager;
using ServiceLib.ViewModels;

namespace v2rayN.Desktop.Views;

/// <summary>
/// The list itself: filter bar, the Auto block and the country groups, rebuilt from the last server
/// list (or the saved profiles) and refreshed while the view is on screen.
/// </summary>
public partial class FennenorServersView
{
    private readonly FennenorShellView? _shell;
    private readonly ProfilesViewModel? _profilesVm;
    private readonly HashSet<string> _collapsedCountries = new(StringComparer.Ordinal);
    private readonly ItemsControl _groupList = new();
    private readonly TextBlock _emptyText = new() { Text = "Серверов пока нет", HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Dictionary<ServerFilter, Button> _filterButtons = [];
    private ServerFilter _filter = ServerFilter.All;
    private List<FennenorServerRow> _rows = [];
    private bool _onScreen;
    private bool _retryPending;
    private bool _fetchedShown;
    private bool _readyWaits;

    public FennenorServersView()
    {
        InitializeComponent();
    }

    public FennenorServersView(FennenorShellView shell) : this()
    {
        _shell = shell;
        _profilesVm = shell.ServersViewModel;
        // The XAML's panel moves into a scroller, so a long list scrolls.
        var panel = (StackPanel)Content!;
        Content = null;
        panel.Margin = new Thickness(24, 56, 24, 24);
        var filters = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var (filter, text) in new[] { (ServerFilter.All, "Все"), (ServerFilter.Favorites, "Избранные"), (ServerFilter.Recent, "Недавние") })
        {
            var button = new Button { Content = text };
            button.Classes.Add("fennenor-text-btn");
            button.Click += (_, _) => SetFilter(filter);
            _filterButtons[filter] = button;
            filters.Children.Add(button);
        }
        panel.Children.Add(filters);
        _groupList.ItemTemplate = new FuncDataTemplate<FennenorCountryGroup>((_, _) => (Control)GroupTemplate.BuildGroup(new TemplateServices(this)));
        panel.Children.Add(_groupList);
        _emptyText.Classes.Add("mono");
        panel.Children.Add(_emptyText);
        Content = new ScrollViewer { Content = panel };
        SetFilter(ServerFilter.All);
        // The saved profiles load in the background; the rows follow each reload.
        _profilesVm.WhenAnyValue(x => x.ProfileItems).Skip(1)
            .Subscribe(_ => Dispatcher.UIThread.Post(RebuildRows));

        AttachedToVisualTree += (_, _) =>
        {
            _onScreen = true;
            FocusIfVisible();
            _ = RefreshAsync();
        };
        DetachedFromVisualTree += (_, _) => _onScreen = false;
    }

    private void SetFilter(ServerFilter filter)
    {
        _filter = filter;
        foreach (var (f, button) in _filterButtons)
        {
            button.Classes.Set("selected", f == filter);
        }
        RebuildRows();
    }

    /// <summary>Fetches the server list; while it stays empty the fetch is tried again every 10 s on screen.</summary>
    private async Task RefreshAsync()
    {
        var freshness = StatusBarViewModel.Instance.GetOrCreateFreshness();
        var servers = freshness is null ? null : await freshness.RefreshServerListAsync();
        RebuildRows();
        // A list served without a fetch (as while a connect round runs) is not the fetched one.
        _fetchedShown = freshness?.LastServersAreLive == true;
        if (_readyWaits)
        {
            ReportReady();
        }
        // One retry waits at a time, however often the view is shown again.
        if (servers is not { Servers.Count: > 0 } && !_retryPending)
        {
            _retryPending = true;
            DispatcherTimer.RunOnce(() =>
            {
                _retryPending = false;
                if (_onScreen)
                {
                    _ = RefreshAsync();
                }
            }, EmptyListRetryDelay);
        }
    }

    /// <summary>Rows from the last server list, or from the saved profiles when there is none.</summary>
    private void RebuildRows()
    {
        var config = AppManager.Instance.Config;
        var profiles = _profilesVm?.ProfileItems.ToList() ?? [];
        var servers = StatusBarViewModel.Instance.GetOrCreateFreshness()?.LastServers;
        _rows = servers is { Servers.Count: > 0 }
            ? BuildApiRows(servers, profiles, config.UiItem.FennenorUx.SelectedServerCode, config.IndexId)
            : BuildFallbackRows(profiles, config.IndexId);
        RenderRows();
    }

    /// <summary>The Auto row alone, then one group per country in CountryOrder; folded groups keep their header only.</summary>
    private void RenderRows()
    {
        var recent = AppManager.Instance.Config.UiItem.FennenorUx.RecentServerCodes;
        var shown = _filter switch
        {
            ServerFilter.Favorites => _rows.Where(r => r.ShowFavoriteFill).ToList(),
            ServerFilter.Recent => _rows.Where(r => r.Code is not null && recent.Contains(r.Code, StringComparer.OrdinalIgnoreCase)).ToList(),
            _ => _rows,
        };
        var groups = new List<FennenorCountryGroup>();
        var auto = shown.Where(r => r.IsAuto).ToList();
        if (auto.Count > 0)
        {
            groups.Add(new FennenorCountryGroup { Rows = auto, HasHeader = false });
        }
        foreach (var group in shown.Where(r => !r.IsAuto).GroupBy(RowCountryKey).OrderBy(g => CountryRank(g.Key)))
        {
            groups.Add(new FennenorCountryGroup
            {
                CountryKey = group.Key,
                GroupName = FennenorCountryFlags.DisplayNameFor(group.Key) ?? "Другие",
                FlagImageSource = ResolveFlagImage(group.Key),
                Rows = group.ToList(),
                IsExpanded = group.Key is null || !_collapsedCountries.Contains(group.Key),
            });
        }
        _groupList.ItemsSource = groups;
        _emptyText.IsVisible = groups.Count == 0;
    }

    private static string? RowCountryKey(FennenorServerRow row) => row.FlagKey ?? FennenorCountryFlags.KeyFor(row.Code);

    /// <summary>
    /// The "screen ready" journal line, with how many rows show a flag and how many a globe; it
    /// waits for the first fetched list to be shown.
    /// </summary>
    public void ReportReady()
    {
        _readyWaits = !_fetchedShown;
        if (!_readyWaits)
        {
            FennenorUiJournal.Ui("servers", "servers_ready", flags: _rows.Count(r => r.ShowFlag), globes: _rows.Count(r => r.ShowGlobe));
        }
    }

    private partial class GroupTemplate
    {
        private static object BuildRowsPanel(IServiceProvider provider) => CreateSpacedPanel();

        private static object BuildRow(IServiceProvider provider) =>
            ((FennenorServersView)((IRootObjectProvider)provider.GetService(typeof(IRootObjectProvider))!).RootObject)
                .BuildServerRow((INameScope)provider.GetService(typeof(INameScope))!);
    }

    /// <summary>What a group's template asks for: the view as root, and a fresh name scope per built control.</summary>
    private sealed class TemplateServices(FennenorServersView root) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => root;
        public object IntermediateRootObject => root;

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IRootObjectProvider) ? this
            : serviceType == typeof(INameScope) ? new NameScope()
            : null;
    }
}
