using System.Net;
using System.Net.Sockets;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using ServiceLib.Common;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Freshness;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;
using ServiceLib.Services;
using ReactiveUI;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests;

/// <summary>
/// The connect toggle end to end: the check before Connect against the backend stand-in, then the
/// real v2ray core on the chosen profile, reached over its loopback SOCKS port with the session's
/// credential; toggling again stops it. One collection with the other test that imports the
/// stand-in's subscription, as an import replaces the profiles the connect picks from.
/// </summary>
[Collection("Subscription store")]
public sealed class ConnectTests(BackendStandIn backend)
{
    // No UI thread here: ReactiveUI's default task-pool sequencer runs a command's begin and end as two
    // tasks that may run out of order, leaving the button disabled for good. Deliver them in order.
    static ConnectTests() => RxSchedulers.MainThreadScheduler = ReactiveUI.Primitives.Concurrency.Sequencer.Immediate;

    private const string CoreConfig =
        """{"inbounds":[{"listen":"127.0.0.1","port":10808,"protocol":"socks","settings":{}}],"outbounds":[{"protocol":"freedom"}],"routing":{"rules":[]}}""";

    /// <summary>Fetches the program's /sub address from the stand-in (the host is the shipped profile's),
    /// once <paramref name="held"/> lets it.</summary>
    private sealed class StandInSubFetcher(HttpClient client, Task? held = null) : ISubBodyFetcher
    {
        public Task<string> FetchAsync(string url, bool blProxy = false) => client.GetStringAsync(new Uri(url).PathAndQuery);

        public async Task<FennenorSubFetch> FetchWithUserinfoAsync(string url, bool blProxy = false)
        {
            await (held ?? Task.CompletedTask);
            using var answer = await client.GetAsync(new Uri(url).PathAndQuery);
            return new(await answer.Content.ReadAsStringAsync(), answer.Headers.TryGetValues("Subscription-Userinfo", out var v) ? v.First() : null);
        }
    }

    private FennenorFreshnessService Freshness(Config config, Task? held = null)
    {
        var dir = Directory.CreateTempSubdirectory("fennenor-connect").FullName;
        var (id, tokens, api) = backend.NewApi(dir);
        return new FennenorFreshnessService(config, new FennenorAccountService(id, tokens, api, dir), api, new StandInSubFetcher(backend.DirectClient(), held));
    }

    /// <summary>The stand-in's ping, asked over the core's SOCKS port.</summary>
    private async Task<HttpStatusCode> PingOverSocksAsync(int port, NetworkCredential? credential)
    {
        using var client = new HttpClient(new SocketsHttpHandler
        {
            Proxy = new WebProxy($"socks5://127.0.0.1:{port}") { Credentials = credential },
            SslOptions = new() { RemoteCertificateValidationCallback = (_, c, _, _) => c?.Issuer == backend.Root.Subject },
        });
        using var answer = await client.GetAsync(backend.BaseUrl + "/api/web/ping");
        return answer.StatusCode;
    }

    [Fact]
    public async Task ToggleConnectRunsTheChosenServerThroughTheCoreAndToggleStopsIt()
    {
        var config = new Config { UiItem = new UiItem { FennenorUx = new FennenorUxItem { UseFreshConnect = true, SelectedServerCode = "DE-1" } } };
        var freshness = Freshness(config);
        // The server list lets the picked code find its profile by flag and number.
        Assert.NotNull(await freshness.RefreshServerListAsync());
        var vm = new StatusBarViewModel(CoreManager.Instance, TaskPoolScheduler.Default, config, freshness);

        await await vm.ToggleConnectCmd.Execute();

        Assert.Equal((FennenorTurbinePose.Connected, true, ResUI.TbDisconnect), (vm.TurbinePose, vm.IsConnected, vm.ConnectButtonText));
        var profiles = await AppManager.Instance.ProfileItems(null);
        Assert.Equal("🇩🇪 Frankfurt-1", profiles.Single(p => p.IndexId == config.IndexId).Remarks);
        var port = CoreManager.Instance.SocksPort!.Value;
        var pair = AppManager.Instance.LoopbackSocksCredential;
        Assert.Equal(HttpStatusCode.OK, await PingOverSocksAsync(port, new NetworkCredential(pair.User, pair.Pass)));
        // The inbound takes only this session's credential, not the one the subscription carried.
        await Assert.ThrowsAsync<HttpRequestException>(() => PingOverSocksAsync(port, new NetworkCredential("standin", "standin")));

        await await vm.ToggleConnectCmd.Execute();

        Assert.Equal((FennenorTurbinePose.Disconnected, false, ResUI.TbConnect), (vm.TurbinePose, vm.IsConnected, vm.ConnectButtonText));
        Assert.False(CoreManager.Instance.IsRunning);
        await Assert.ThrowsAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, port));
    }

    [Fact]
    public async Task APressWhileConnectingStopsTheConnect()
    {
        var config = new Config { UiItem = new UiItem { FennenorUx = new FennenorUxItem { UseFreshConnect = true } } };
        // The check before Connect waits at the subscription's fetch until the second press is in.
        var held = new TaskCompletionSource();
        var vm = new StatusBarViewModel(CoreManager.Instance, TaskPoolScheduler.Default, config, Freshness(config, held.Task));

        // The press hands back the connect under way, and the button takes the second press.
        var connect = await vm.ToggleConnectCmd.Execute();
        Assert.True(await vm.ToggleConnectCmd.CanExecute.FirstAsync(can => can).Timeout(TimeSpan.FromSeconds(5)));
        Assert.False(connect.IsCompleted);
        await await vm.ToggleConnectCmd.Execute();
        held.SetResult();
        await connect;

        Assert.Equal((FennenorTurbinePose.Disconnected, false, ResUI.TbConnect), (vm.TurbinePose, vm.IsConnected, vm.ConnectButtonText));
        Assert.False(CoreManager.Instance.IsRunning);
    }

    [Fact]
    public async Task AnInactiveAccountsConnectFailsWithItsReason()
    {
        var config = new Config { UiItem = new UiItem { FennenorUx = new FennenorUxItem { UseFreshConnect = true } } };
        var dir = Directory.CreateTempSubdirectory("fennenor-connect").FullName;
        var (id, tokens, api) = backend.NewApi(dir);
        var account = new FennenorAccountService(id, tokens, api, dir);
        await account.EnsureAuthAndLoadAsync();
        using (var client = backend.DirectClient())
        {
            (await client.PostAsync($"/test/devices/{id.Get()}/trial-ends", null)).EnsureSuccessStatusCode();
        }
        var vm = new StatusBarViewModel(CoreManager.Instance, TaskPoolScheduler.Default, config,
            new FennenorFreshnessService(config, account, api, new StandInSubFetcher(backend.DirectClient())));

        await await vm.ToggleConnectCmd.Execute();

        Assert.Equal((FennenorTurbinePose.Failed, ResUI.MsgFennenorSubscriptionInactive), (vm.TurbinePose, vm.FailureText));
        Assert.False(CoreManager.Instance.IsRunning);
    }

    [Fact]
    public async Task ACoreThatDoesNotStartLeavesTheFailedPose()
    {
        // The check before Connect is off (stock): the stored profile goes straight to the core.
        var config = new Config();
        Assert.Equal(1, await ConfigHandler.AddBatchServers(config,
            "[" + CoreConfig.Replace("freedom", "no-such-protocol") + "]", "connect-tests-broken", true));
        await ConfigHandler.SetDefaultServerIndex(config, (await AppManager.Instance.ProfileItems("connect-tests-broken")).Single().IndexId);
        var vm = new StatusBarViewModel(CoreManager.Instance, TaskPoolScheduler.Default, config);

        await await vm.ToggleConnectCmd.Execute();

        Assert.Equal((FennenorTurbinePose.Failed, false, ResUI.TbConnect, null), (vm.TurbinePose, vm.IsConnected, vm.ConnectButtonText, vm.FailureText));
        Assert.False(CoreManager.Instance.IsRunning);
    }

    [Fact]
    public async Task AConnectWithTheKillSwitchOnHandsTheNoteServersToTheKillSwitchService()
    {
        // The program's config with roads on, as shipped; a full-config profile has no Address, so
        // the permit comes from the note's servers alone.
        var config = new Config { TunModeItem = new TunModeItem { KillSwitchEnabled = true }, UiItem = new UiItem { FennenorUx = new FennenorUxItem { UseRoads = true } } };
        var previous = AppManager.Instance.Config;
        AppManager.Instance.InitApp(config);
        var log = new FileInfo(Path.Combine(Utils.StartupPath(), "guiLogs", $"{DateTime.Now:yyyy-MM-dd}.txt"));
        var before = log.Exists ? log.Length : 0;
        try
        {
            Assert.Equal(1, await ConfigHandler.AddBatchServers(config, "[" + CoreConfig + "]", "connect-tests-kill-switch", true));
            await ConfigHandler.SetDefaultServerIndex(config, (await AppManager.Instance.ProfileItems("connect-tests-kill-switch")).Single().IndexId);
            var vm = new StatusBarViewModel(CoreManager.Instance, TaskPoolScheduler.Default, config);

            await await vm.ToggleConnectCmd.Execute();
            await await vm.ToggleConnectCmd.Execute();
        }
        finally
        {
            AppManager.Instance.InitApp(previous);
        }

        using var reader = new StreamReader(new FileStream(log.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        reader.BaseStream.Seek(before, SeekOrigin.Begin);
        // Reached, not refused for want of a permit; off Windows the service answers "not supported".
        Assert.Contains("StatusBarViewModel kill switch: engaged=False supported=False", await reader.ReadToEndAsync());
    }

    [Fact]
    public async Task ACoreThatDiesShowsFailedAndTheWatchdogStartsItAgain()
    {
        var config = new Config();
        Assert.Equal(1, await ConfigHandler.AddBatchServers(config, "[" + CoreConfig + "]", "connect-tests-watchdog", true));
        await ConfigHandler.SetDefaultServerIndex(config, (await AppManager.Instance.ProfileItems("connect-tests-watchdog")).Single().IndexId);
        var vm = new StatusBarViewModel(CoreManager.Instance, TaskPoolScheduler.Default, config);
        var poses = new List<FennenorTurbinePose>();
        vm.WhenAnyValue(x => x.TurbinePose).Subscribe(p => { lock (poses) poses.Add(p); });
        await await vm.ToggleConnectCmd.Execute();
        var first = CoreManager.Instance.ProcessId!.Value;

        using (var core = System.Diagnostics.Process.GetProcessById(first))
        {
            core.Kill();
        }
        // The exit shows at once; the next poll finds the restarted core carrying again.
        for (var i = 0; i < 100 && (vm.TurbinePose != FennenorTurbinePose.Connected || CoreManager.Instance.ProcessId is not { } pid || pid == first); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(CoreManager.Instance.IsRunning);
        lock (poses) Assert.Equal([FennenorTurbinePose.Connecting, FennenorTurbinePose.Connected, FennenorTurbinePose.Failed, FennenorTurbinePose.Connected], poses.Skip(1));
        await await vm.ToggleConnectCmd.Execute();
        Assert.False(CoreManager.Instance.IsRunning);
    }

    [Fact]
    public async Task ACoreRefusedItsPortMovesToAnother()
    {
        // The taken port looks free to the port choice, so only the core's own output tells.
        using var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        var takenPort = ((IPEndPoint)taken.LocalEndpoint).Port;
        var previous = FennenorCorePorts.Current;
        FennenorCorePorts.Current = new FennenorCorePorts(free: _ => true);
        try
        {
            var config = new Config { Inbound = [new InItem { LocalPort = takenPort }] };
            var result = await CoreManager.Instance.StartAsync(config, new ProfileItem { Remarks = "port", CoreConfig = CoreConfig });

            Assert.True(result.Started, result.Error);
            Assert.NotEqual(takenPort, result.SocksPort);
            Assert.Equal(result.SocksPort, FennenorCorePorts.Current.Session);
        }
        finally
        {
            await CoreManager.Instance.StopAsync();
            FennenorCorePorts.Current = previous;
        }
    }
}
