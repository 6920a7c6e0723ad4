using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using ReactiveUI;
using RxVoid = ReactiveUI.Primitives.RxVoid;
using ServiceLib.Base;
using ServiceLib.Fennenor.Freshness;
using ServiceLib.Fennenor.Journal;
using ServiceLib.Services;
using ServiceLib.Services.KillSwitch;

namespace ServiceLib.ViewModels;

/// <summary>
/// The connect state the home screen and the shell show, and the connect toggle: the check
/// before Connect, then the core with the selected profile; toggling again stops it.
/// </summary>
public class StatusBarViewModel : MyReactiveObject
{
    private static readonly Lazy<StatusBarViewModel> _instance = new(() => new StatusBarViewModel());
    public static StatusBarViewModel Instance => _instance.Value;

    private readonly CoreManager _core;
    private readonly CoreLivenessWatchdog _watchdog;
    private readonly SemaphoreSlim _toggleGate = new(1, 1);
    /// <summary>Held so the SIGTERM handler stays registered.</summary>
    private readonly PosixSignalRegistration _sigterm;
    private FennenorFreshnessService? _freshness;

    /// <summary>The user asked to be connected and has not disconnected since.</summary>
    private volatile bool _wantConnected;

    private ProfileItem? _runningNode;

    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;

    private bool _isConnected;
    private FennenorTurbinePose _turbinePose = FennenorTurbinePose.Disconnected;
    private string _connectButtonText = ResUI.TbConnect;
    private bool _speedFetching;
    private bool _isKillSwitchBlocking;

    public bool IsConnected
    {
        get => _isConnected;
        private set => this.RaiseAndSetIfChanged(ref _isConnected, value);
    }

    public FennenorTurbinePose TurbinePose
    {
        get => _turbinePose;
        private set => this.RaiseAndSetIfChanged(ref _turbinePose, value);
    }

    public string ConnectButtonText
    {
        get => _connectButtonText;
        private set => this.RaiseAndSetIfChanged(ref _connectButtonText, value);
    }

    public bool SpeedFetching
    {
        get => _speedFetching;
        set => this.RaiseAndSetIfChanged(ref _speedFetching, value);
    }

    public bool IsKillSwitchBlocking
    {
        get => _isKillSwitchBlocking;
        private set => this.RaiseAndSetIfChanged(ref _isKillSwitchBlocking, value);
    }

    /// <summary>Why the shown failure happened, as the connect path gave it; null when it gave no reason.</summary>
    public string? FailureText { get; private set; }

    public IReadOnlyList<string> FennenorFavoriteServerCodes => _config.UiItem.FennenorUx.FavoriteServerCodes;

    /// <summary>The toggle as a press: it hands back the toggle under way, so a press while connecting gets through.</summary>
    public ReactiveCommand<RxVoid, Task> ToggleConnectCmd { get; }

    public ReactiveCommand<RxVoid, RxVoid> EnableFullProtectionCmd { get; }

    public StatusBarViewModel() : this(CoreManager.Instance, TaskPoolScheduler.Default)
    {
    }

    /// <summary>Tests hand in the config and the check before Connect (over the backend stand-in).</summary>
    internal StatusBarViewModel(CoreManager core, IScheduler scheduler, Config? config = null, FennenorFreshnessService? freshness = null)
    {
        _config = config ?? _config ?? AppManager.Instance.Config;
        _freshness = freshness;
        _core = core;
        _watchdog = new CoreLivenessWatchdog(
            () => _core.IsRunning ? EFennenorLinkTruth.Alive : EFennenorLinkTruth.Dead,
            () => _wantConnected,
            ReconnectAsync,
            OnLiveness,
            scheduler);
        _core.CoreExited += _watchdog.NotifyCoreExited;

        ToggleConnectCmd = ReactiveCommand.Create(ToggleConnectAsync);
        EnableFullProtectionCmd = ReactiveCommand.CreateFromTask(EnableFullProtectionAsync);

        // The core does not outlive the program, closed or ended (SIGTERM).
        AppEvents.AppExitRequested.AsObservable()
            .Subscribe(_ => DisconnectAsync(ExitSignal.AppExitRequested).GetAwaiter().GetResult());
        _sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => DisconnectAsync(ExitSignal.AppExitRequested).GetAwaiter().GetResult());
    }

    /// <summary>The check before Connect, made once and kept, as it caches the server list.</summary>
    public FennenorFreshnessService? GetOrCreateFreshness()
    {
        try
        {
            return _freshness ??= FennenorFreshnessService.CreateDefault(_config);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("StatusBarViewModel freshness", ex);
            return null;
        }
    }

    /// <summary>Connects when idle; otherwise disconnects (also while a connect is under way).</summary>
    public async Task ToggleConnectAsync()
    {
        if (_wantConnected)
        {
            await DisconnectAsync(ExitSignal.DisconnectTurbine).ConfigureAwait(false);
            return;
        }

        await ConnectAsync().ConfigureAwait(false);
    }

    private async Task ConnectAsync()
    {
        await _toggleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            _wantConnected = true;
            Show(FennenorTurbinePose.Connecting, false, false);

            var freshness = GetOrCreateFreshness();
            if (freshness != null)
            {
                var outcome = await freshness.RefreshBeforeConnectAsync().ConfigureAwait(false);
                if (!outcome.CanConnect)
                {
                    Logging.SaveLog($"StatusBarViewModel connect refused: {outcome.Abort}");
                    Fail(outcome.NoticeText);
                    return;
                }
            }

            var node = await SelectedNodeAsync().ConfigureAwait(false);
            if (node is null)
            {
                Fail(ResUI.CheckServerSettings);
                return;
            }

            if (!_wantConnected)
            {
                // Disconnected while the check ran.
                return;
            }

            var started = await StartCoreAsync(node).ConfigureAwait(false);
            if (!started)
            {
                Fail(null);
                return;
            }

            if (!_wantConnected)
            {
                await _core.StopAsync().ConfigureAwait(false);
                return;
            }

            await EngageKillSwitchAsync(node).ConfigureAwait(false);
            Show(FennenorTurbinePose.Connected, true, false);
            _watchdog.Start();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("StatusBarViewModel connect", ex);
            Fail(null);
        }
        finally
        {
            _toggleGate.Release();
        }
    }

    /// <summary>
    /// Stops the core. A deliberate stop lifts the kill switch; any other leaves it blocking.
    /// </summary>
    public async Task DisconnectAsync(ExitSignal signal)
    {
        _wantConnected = false;
        _watchdog.Stop();
        await _core.StopAsync().ConfigureAwait(false);
        _runningNode = null;
        if (KillSwitchPolicy.ClassifyExit(signal) == ExitKind.Deliberate && KillSwitchService.Instance.IsEngaged)
        {
            await KillSwitchService.Instance.DisengageAsync().ConfigureAwait(false);
        }

        var blocking = KillSwitchService.Instance.IsEngaged;
        Show(blocking ? FennenorTurbinePose.KillSwitchBlocking : FennenorTurbinePose.Disconnected, false, blocking);
    }

    /// <summary>The profile the config names; a stale or empty choice falls to the first profile.</summary>
    private async Task<ProfileItem?> SelectedNodeAsync()
    {
        var profiles = await AppManager.Instance.ProfileItems(null).ConfigureAwait(false);
        var node = profiles.FirstOrDefault(p => p.IndexId == _config.IndexId);
        if (node is null && profiles.Count > 0)
        {
            node = profiles[0];
            await ConfigHandler.SetDefaultServerIndex(_config, node.IndexId).ConfigureAwait(false);
        }

        return node;
    }

    private async Task<bool> StartCoreAsync(ProfileItem node)
    {
        var result = await _core.StartAsync(_config, node).ConfigureAwait(false);
        if (!result.Started)
        {
            Logging.SaveLog($"StatusBarViewModel core start failed: {result.Reason?.ToString() ?? "-"} {result.Error}");
            return false;
        }

        _runningNode = node;
        return true;
    }

    /// <summary>The watchdog's reconnect: the same profile again.</summary>
    private async Task ReconnectAsync()
    {
        var node = _runningNode;
        if (_wantConnected && node != null && await StartCoreAsync(node).ConfigureAwait(false) && !_wantConnected)
        {
            // Disconnected while the core restarted.
            await _core.StopAsync().ConfigureAwait(false);
        }
    }

    private void OnLiveness(CoreLivenessSnapshot snapshot)
    {
        if (!snapshot.Armed || snapshot.Truth == EFennenorLinkTruth.Unknown)
        {
            return;
        }

        var blocking = !snapshot.Carrying && KillSwitchService.Instance.IsEngaged;
        Show(snapshot.Carrying
            ? FennenorTurbinePose.Connected
            : blocking ? FennenorTurbinePose.KillSwitchBlocking : FennenorTurbinePose.Failed,
            snapshot.Carrying, blocking);
    }

    private async Task EngageKillSwitchAsync(ProfileItem node)
    {
        if (!_config.TunModeItem.KillSwitchEnabled)
        {
            return;
        }

        // The edge servers are the signed note's servers; a full-config node has no Address.
        var edges = Fennenor.Roads.FennenorNoteRuntime.EnsureCreated()?.Service.Load()?.Note.Servers.Select(s => s.Ip) ?? [];
        var permits = KillSwitchPolicy.BuildServerPermitSet(edges, node.Address);
        if (KillSwitchPolicy.DecideEngage(permits) == KsEngageDecision.Refuse)
        {
            Logging.SaveLog("StatusBarViewModel kill switch: no server permit, not engaged");
            return;
        }

        var result = await KillSwitchService.Instance.EngageAsync(
            new KillSwitchPlan(permits, KillSwitchService.DefaultAllowLan, KillSwitchService.DefaultSealIpv6)).ConfigureAwait(false);
        Logging.SaveLog($"StatusBarViewModel kill switch: engaged={result.Engaged} supported={result.Supported}");
    }

    private async Task EnableFullProtectionAsync()
    {
        _config.TunModeItem.EnableTun = true;
        await ConfigHandler.SaveConfig(_config).ConfigureAwait(false);
    }

    private void Fail(string? noticeText)
    {
        if (!_wantConnected)
        {
            // Disconnected while connecting: the home stays disconnected.
            return;
        }

        _wantConnected = false;
        if (noticeText.IsNotEmpty())
        {
            FennenorUiJournal.Failed("home", "connect:Failed", noticeText);
        }

        Show(FennenorTurbinePose.Failed, false, false, noticeText);
    }

    /// <summary>
    /// The connect state as the views show it, set on the thread the view model was made on
    /// (the UI thread in the program), as the views bind it to controls.
    /// </summary>
    private void Show(FennenorTurbinePose pose, bool connected, bool killSwitchBlocking, string? failureText = null)
    {
        var text = _wantConnected ? ResUI.TbDisconnect : ResUI.TbConnect;
        FennenorUiJournal.ConnectPose(pose);
        void Apply()
        {
            IsConnected = connected;
            IsKillSwitchBlocking = killSwitchBlocking;
            FailureText = failureText;
            TurbinePose = pose;
            ConnectButtonText = text;
        }

        if (_ui is null || SynchronizationContext.Current == _ui)
        {
            Apply();
        }
        else
        {
            _ui.Post(_ => Apply(), null);
        }
    }

    /// <summary>The picked server by code (null = Auto) and its profile's remarks.</summary>
    public async Task PersistFennenorServerCodeAsync(string? code, string? remarks)
    {
        var ux = _config.UiItem.FennenorUx;
        ux.SelectedServerCode = code;
        ux.SelectedServerRemarks = remarks;
        await ConfigHandler.SaveConfig(_config).ConfigureAwait(false);
    }

    /// <summary>A pick from a saved profile with no server code: its remarks only.</summary>
    public async Task PersistFennenorServerSelectionAsync(string? remarks)
    {
        var ux = _config.UiItem.FennenorUx;
        ux.SelectedServerCode = null;
        ux.SelectedServerRemarks = remarks;
        await ConfigHandler.SaveConfig(_config).ConfigureAwait(false);
    }

    /// <summary>The code moves to the front of the recent list.</summary>
    public async Task PushRecentServerAsync(string code)
    {
        var recent = _config.UiItem.FennenorUx.RecentServerCodes;
        recent.RemoveAll(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase));
        recent.Insert(0, code);
        await ConfigHandler.SaveConfig(_config).ConfigureAwait(false);
    }

    public async Task ToggleFavoriteServerAsync(string code)
    {
        var favorites = _config.UiItem.FennenorUx.FavoriteServerCodes;
        if (favorites.RemoveAll(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase)) == 0)
        {
            favorites.Add(code);
        }

        await ConfigHandler.SaveConfig(_config).ConfigureAwait(false);
        this.RaisePropertyChanged(nameof(FennenorFavoriteServerCodes));
    }
}
