using System.Reactive.Concurrency;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using ServiceLib.Enums;
using ServiceLib.Fennenor;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Account.Models;
using ServiceLib.Fennenor.Freshness;
using ServiceLib.Fennenor.Journal;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Services;
using ServiceLib.Services.KillSwitch;

namespace ServiceLib.Tests;

/// <summary>The core area: core files, kill-switch policy, session ports, liveness back-off, elevation verbs.</summary>
public class CoreTests
{
    [Fact]
    public void CoreFilesCheckFollowsTheManifest()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // With no manifest file the state is NoManifest, which is kept apart from Mismatch.
            Assert.Equal(FennenorCoreFilesState.NoManifest, FennenorCoreFiles.CheckInstalled(dir, [ECoreType.Xray]).State);

            var exe = Path.Combine(dir, "bin", "xray", ServiceLib.Common.Utils.GetExeName("xray"));
            Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
            File.WriteAllText(exe, "core v1");
            var sha = FennenorCoreFiles.Sha256Cached(exe);
            void Manifest(string path, string hash, long size) => File.WriteAllText(Path.Combine(dir, FennenorCoreFiles.ManifestFileName),
                $$"""{"cores":[{"path":"{{path}}","sha256":"{{hash}}","size":{{size}}}]}""");

            // An uppercase hash still matches, and listing a core twice still gives Consistent.
            Manifest("bin/xray/" + Path.GetFileName(exe), sha.ToUpperInvariant(), 7);
            Assert.Equal(FennenorCoreFilesState.Consistent, FennenorCoreFiles.CheckInstalled(dir, [ECoreType.Xray, ECoreType.Xray]).State);

            File.WriteAllText(exe, "core v2"); // same size, other bytes: the hash cache must not answer
            // Moving the write time on keeps the size at 7 while making the change visible to the
            // hash cache.
            File.SetLastWriteTimeUtc(exe, File.GetLastWriteTimeUtc(exe).AddSeconds(2));
            var v = FennenorCoreFiles.CheckInstalled(dir, [ECoreType.Xray]);
            // Expected shows the first 12 hex characters of the manifest hash.
            Assert.Equal((FennenorCoreFilesState.Mismatch, sha[..12]), (v.State, v.Expected));

            // Size is checked as well as hash; a 7-byte file against a listed 8 reports "8 bytes".
            Manifest("bin/xray/" + Path.GetFileName(exe), sha, 8);
            Assert.Equal("8 bytes", FennenorCoreFiles.CheckInstalled(dir, [ECoreType.Xray]).Expected);

            File.Delete(exe);
            Assert.Equal("no file", FennenorCoreFiles.CheckInstalled(dir, [ECoreType.Xray]).Found);

            // Not a name of the core, a path outside bin/{core}/file, an empty list: all mismatches.
            Manifest("bin/xray/other", sha, 7);
            Assert.Equal(FennenorCoreFilesState.Mismatch, FennenorCoreFiles.CheckInstalled(dir, [ECoreType.Xray]).State);
            Manifest("bin/xray/sub/xray", sha, 7);
            // A path nested below bin/xray is reported as unreadable rather than only mismatched.
            Assert.StartsWith("unreadable", FennenorCoreFiles.CheckInstalled(dir, [ECoreType.Xray]).Found);
            File.WriteAllText(Path.Combine(dir, FennenorCoreFiles.ManifestFileName), """{"cores":[]}""");
            Assert.Equal(FennenorCoreFilesState.Mismatch, FennenorCoreFiles.CheckInstalled(dir, [ECoreType.Xray]).State);
            Assert.Null(FennenorCoreFiles.ListedFileName("""{"cores":[]}""", ECoreType.Xray));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void KillSwitchBuildsItsAllowListPerFamily()
    {
        var plan = new KillSwitchPlan(new HashSet<string> { "1.2.3.4", "0:0:0:0:0:0:0:1", "::1", "bogus", "5.6.7.8 " }, AllowLan: false, SealIpv6: true);
        var noTun = KillSwitchPolicy.BuildAllowList(plan, null);
        Assert.Equal(
            "Loopback Server:1.2.3.4 Server:5.6.7.8 Dhcp BlockAll Loopback Server:::1 Dhcp BlockAll",
            string.Join(' ', noTun.Select(f => f.RemoteIp == null ? $"{f.Kind}" : $"{f.Kind}:{f.RemoteIp}")));
        var withTun = KillSwitchPolicy.BuildAllowList(plan with { AllowLan = true, SealIpv6 = false }, 42);
        // Weights descend and the last filter weighs 0, so every permit above it outranks it.
        Assert.Equal([15, 14, 13, 13, 12, 11, 0], withTun.Select(f => (int)f.Weight));
        Assert.Equal(42ul, withTun.Single(f => f.Kind == KsFilterKind.Tun).TunLuid);
        // With SealIpv6 off, no IPv6-layer filter is built at all.
        Assert.All(withTun, f => Assert.Equal(KsLayer.Ipv4, f.Layer));
    }

    [Fact]
    public void KillSwitchPolicyDecisions()
    {
        // Only the all-true case keeps the filters and recovers. A false in either of the first
        // two arguments removes everything.
        Assert.Equal(Reconcile.Noop, KillSwitchPolicy.DecideReconcile(true, true, false));
        Assert.Equal(Reconcile.KeepAndRecover, KillSwitchPolicy.DecideReconcile(true, true, true));
        Assert.Equal(Reconcile.RemoveAll, KillSwitchPolicy.DecideReconcile(true, false, true));
        Assert.Equal(Reconcile.RemoveAll, KillSwitchPolicy.DecideReconcile(false, true, true));

        var permits = KillSwitchPolicy.BuildServerPermitSet(
            ["10.0.0.1/32", "10.0.0.2/24", "10.1", "[2001:db8::1]", "::ffff:1.2.3.4", "edge.example", "", "10.0.0.1"], "vpn.example");
        Assert.Equal(["1.2.3.4", "10.0.0.1", "2001:db8::1"], permits.Order(StringComparer.Ordinal));
        Assert.Equal(KsEngageDecision.ArmWithDoors, KillSwitchPolicy.DecideEngage(permits));
        // The host name argument adds nothing, so an empty list leaves no permit and engaging is
        // refused.
        Assert.Equal(KsEngageDecision.Refuse, KillSwitchPolicy.DecideEngage(KillSwitchPolicy.BuildServerPermitSet([], "vpn.example")));

        // Entries are compared in normal form, so the two ::1 spellings match and "junk " is
        // trimmed in the remove list.
        var (add, remove) = KillSwitchPolicy.DiffServerAllow(
            new HashSet<string> { "0:0:0:0:0:0:0:1", "9.9.9.9", "junk " }, new HashSet<string> { "::1", "8.8.8.8" });
        Assert.Equal(["8.8.8.8"], add);
        Assert.Equal(["9.9.9.9", "junk"], remove);

        Assert.Equal(ExitKind.Deliberate, KillSwitchPolicy.ClassifyExit(ExitSignal.OsShutdownRequested));
        Assert.Equal(ExitKind.Unexpected, KillSwitchPolicy.ClassifyExit(ExitSignal.CoreExited));
        Assert.True(KillSwitchPolicy.ShouldOfferUnstrand(markerArmed: true, engagedHere: false, carrying: false));
        Assert.False(KillSwitchPolicy.ShouldOfferUnstrand(markerArmed: true, engagedHere: true, carrying: true));
    }

    [Fact]
    public async Task KillSwitchServiceStandsDownOffWindows()
    {
        // Runs only off Windows, where the service must report itself unsupported.
        if (OperatingSystem.IsWindows()) return;
        var r = await KillSwitchService.Instance.EngageAsync(new KillSwitchPlan(new HashSet<string> { "1.2.3.4" }, true, true));
        Assert.Equal((false, false), (r.Engaged, r.Supported));
        Assert.False(KillSwitchService.Instance.IsEngaged);
    }

    [Fact]
    public void KillSwitchStateRoundTripsAndToleratesCorruption()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, KillSwitchState.FileName);
        new KillSwitchState(true, true, ["1.2.3.4"], "t").SaveAtomic(path);
        Assert.Equal(["1.2.3.4"], KillSwitchState.Load(path)!.ServerIps);
        File.WriteAllText(path, "{broken");
        // A corrupt state file loads as null instead of throwing.
        Assert.Null(KillSwitchState.Load(path));
        KillSwitchState.Clear(path);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void CorePortsChoosesNeighbourThenRandom()
    {
        var busy = new HashSet<int> { 10808, 10818 };
        var ports = new FennenorCorePorts(p => !busy.Contains(p), () => 50000);
        // Neighbours step by 10: 10808 and 10818 are busy, so 10828 is taken.
        Assert.Equal(10828, ports.Choose(10808));
        Assert.Equal(10828, ports.Socks(10808));
        // A port the session already owns counts as free.
        Assert.Equal(10808, ports.Choose(10808, own: 10808));
        busy.UnionWith([10808, 10818, 10828, 10838, 10848]);
        // Five candidates, 10808 to 10848, are all busy, so the random source decides.
        Assert.Equal(50000, ports.Choose(10808));
        // 65540 would exceed 65535, so only the base is left; port 0 gives no candidates.
        Assert.Equal([65530], FennenorCorePorts.Candidates(65530));
        Assert.Empty(FennenorCorePorts.Candidates(0));
        // An out-of-range port clears the session, and Socks falls back to the default.
        ports.Restore(70000);
        Assert.Null(ports.Session);
        Assert.Equal(10808, ports.Socks(10808));
    }

    [Fact]
    public void CorePortsRewritesOnlyTheLoopbackSocksInbound()
    {
        const string json = """{"inbounds":[{"protocol":"socks","listen":"0.0.0.0","port":1080},{"protocol":"http","listen":"127.0.0.1","port":10809},{"protocol":"socks","listen":"127.0.0.1","port":"10808"}]}""";
        var rewritten = FennenorCorePorts.RetargetLoopbackSocks(json, null, 10828)!;
        Assert.Equal(10828, FennenorCorePorts.LoopbackSocksPort(rewritten, null));
        Assert.Contains("\"port\":1080}", rewritten);
        // Same old and new port means no change and gives null, as does an expected port that the
        // loopback inbound does not have.
        Assert.Null(FennenorCorePorts.RetargetLoopbackSocks(json, 10808, 10808));
        Assert.Null(FennenorCorePorts.RetargetLoopbackSocks(json, 1080, 10828));
        Assert.Null(FennenorCorePorts.RetargetLoopbackSocks("{not json", null, 1));
        Assert.True(FennenorCorePorts.IsBindFailure("listen tcp 127.0.0.1:10808: bind: address already in use"));
        // Both the "address already in use" text and the Windows socket message count as bind
        // failures.
        Assert.True(FennenorCorePorts.IsBindFailure("Only one usage of each socket address is normally permitted"));
        Assert.False(FennenorCorePorts.IsBindFailure("started"));
    }

    [Fact]
    public async Task WatchdogBacksOffAndStopsAfterFiveTries()
    {
        var truth = EFennenorLinkTruth.Dead;
        var fired = new List<int>();
        var tick = 0;
        var snaps = new List<CoreLivenessSnapshot>();
        using var dog = new CoreLivenessWatchdog(() => truth, () => true,
            () => { fired.Add(tick); return Task.CompletedTask; }, snaps.Add, ImmediateScheduler.Instance);
        for (tick = 1; tick <= 30; tick++) await dog.TickAsync();
        // Reconnects fire at ticks 1, 3, 6, 10 and 15. The gaps grow 2, 3, 4, 5, and firing stops
        // after the fifth.
        Assert.Equal([1, 3, 6, 10, 15], fired);
        Assert.True(snaps[^1].Reconnecting);

        truth = EFennenorLinkTruth.Unknown; // neither resets nor advances
        await dog.TickAsync();
        Assert.Equal((WitnessKind.ProbeThrew, true), (snaps[^1].Witness, snaps[^1].Reconnecting));

        truth = EFennenorLinkTruth.Alive;
        // Alive resets the back-off, so the next Dead fires at once.
        await dog.TickAsync();
        Assert.False(snaps[^1].Reconnecting);
        truth = EFennenorLinkTruth.Dead;
        fired.Clear();
        tick = 99;
        await dog.TickAsync();
        Assert.Equal([99], fired);
        Assert.False(dog.IsStale(Environment.TickCount64));
    }

    [Fact]
    public async Task WatchdogProbeFaultAndUnarmedNeverReconnect()
    {
        var fired = 0;
        var snaps = new List<CoreLivenessSnapshot>();
        // A throwing probe is read as Unknown, not Dead, so it never triggers a reconnect.
        using var dog = new CoreLivenessWatchdog(() => throw new IOException(), () => true,
            () => { fired++; return Task.CompletedTask; }, snaps.Add, ImmediateScheduler.Instance);
        await dog.TickAsync();
        Assert.Equal(EFennenorLinkTruth.Unknown, snaps.Single().Truth);
        // While the second delegate returns false, Dead is seen but no reconnect fires.
        using var unarmed = new CoreLivenessWatchdog(() => EFennenorLinkTruth.Dead, () => false,
            () => { fired++; return Task.CompletedTask; }, snaps.Add, ImmediateScheduler.Instance);
        for (var i = 0; i < 5; i++) await unarmed.TickAsync();
        Assert.Equal(0, fired);
    }

    [Fact]
    public void ElevationVerbsAndTaskBinding()
    {
        // The install verb wins over --stop-app in the same arguments.
        Assert.Equal(EElevationCliVerb.Install, ElevationTaskHandler.ParseCliVerb(["--stop-app", "--install-elevation-task"]));
        Assert.Equal(EElevationCliVerb.KillSwitchDisable, ElevationTaskHandler.ParseCliVerb(["--killswitch-disable"]));
        // Arguments with no elevation verb give null.
        Assert.Null(ElevationTaskHandler.TryHandleCliVerb(["rebootas"]));
        if (!OperatingSystem.IsWindows())
        {
            Assert.Equal(1, ElevationTaskHandler.TryHandleCliVerb(["--stop-app"]));
        }

        // Stored and current paths are compared ignoring quotes, surrounding spaces, case and
        // slash direction.
        Assert.False(ElevationTaskHandler.IsTaskActionStale("\" C:/App/V2RAYN.exe \"", @"c:\app\v2rayN.exe"));
        Assert.True(ElevationTaskHandler.IsTaskActionStale(null, @"c:\app\v2rayN.exe"));
        Assert.True(ElevationTaskHandler.IsTaskActionStale(@"c:\old\v2rayN.exe", @"c:\app\v2rayN.exe"));
        Assert.True(ElevationTaskHandler.ShouldBypassSingleInstance(["rebootas"]));
        // The rebootas check is case-sensitive.
        Assert.False(ElevationTaskHandler.ShouldBypassSingleInstance(["REBOOTAS"]));
    }

    [Fact]
    public void ElevationStopSweepPicksOnlyOwnImages()
    {
        (int, string?)[] procs = [(1, @"C:\App\v2rayN.exe"), (2, @"C:\App\bin\xray\xray.exe"), (3, @"C:\App2\xray.exe"),
            (4, @"C:\App\notes.exe"), (5, null), (6, @"C:/App/v2rayN.exe")];
        // Pid 1 is excluded as self, 3 is outside the directory, 4 is not listed and 5 has no
        // path. Pid 6 matches despite forward slashes, and "v2rayN" matches without ".exe".
        Assert.Equal([2, 6], ElevationTaskHandler.SelectPidsUnderInstallDir(procs, @"C:\App\", selfPid: 1, ["v2rayN", "xray.exe"]));
        Assert.Equal(1, ElevationTaskHandler.TrustedLauncherPid("1", procs, @"C:\App"));
        // Pid 2 lies under the install directory and is still refused, so location alone is not
        // enough. "+1" is refused as not an exact number.
        Assert.Null(ElevationTaskHandler.TrustedLauncherPid("2", procs, @"C:\App"));
        Assert.Null(ElevationTaskHandler.TrustedLauncherPid("+1", procs, @"C:\App"));
    }

    [Fact]
    public void ElevatedRelaunchWaitsAboutFiveSecondsForTheCopy()
    {
        long now = 0;
        var probes = 0;
        Assert.False(ElevationTaskHandler.RelaunchViaTaskAndYield([], _ => true, () => { probes++; return false; }, () => now, ms => now += ms));
        // With the probe never succeeding, 51 probes run across the five fake seconds, the first
        // at time 0.
        Assert.Equal(51, probes);
        now = 0;
        Assert.True(ElevationTaskHandler.RelaunchViaTaskAndYield([], _ => true, () => now >= 300, () => now, ms => now += ms));
        // If the task cannot be started, the call returns false without waiting for the copy.
        Assert.False(ElevationTaskHandler.RelaunchViaTaskAndYield([], _ => false, () => true, () => now, ms => now += ms));
    }

    [Fact]
    public void FreshnessClassifiesSubAnswersAndPicks()
    {
        const string importable = """[{"inbounds":[],"outbounds":[],"route":{},"dns":{}}]""";
        FennenorSubVerdict V(int? status, FennenorRoadTrust trust, string? body = null, FennenorSubTransport t = FennenorSubTransport.Answered)
            => FennenorFreshnessService.ClassifySubAnswer(new(body, status, trust, t, null));
        Assert.Equal(FennenorSubVerdict.Fresh, V(200, FennenorRoadTrust.SysRoot, importable));
        Assert.Equal(FennenorSubVerdict.NoAnswer, V(200, FennenorRoadTrust.SysRoot, "<html>"));
        // The same body without "dns" counts as a server refusal when the road is pinned.
        Assert.Equal(FennenorSubVerdict.ServerSaidNo, V(200, FennenorRoadTrust.Pin, """[{"inbounds":[],"outbounds":[],"route":{}}]"""));
        Assert.Equal(FennenorSubVerdict.NoAnswer, V(429, FennenorRoadTrust.Pin));
        Assert.Equal(FennenorSubVerdict.ServerSaidNo, V(403, FennenorRoadTrust.LeRoot));
        // A 403 counts as the server saying no only over a trusted road; over NameOnly it is no
        // answer.
        Assert.Equal(FennenorSubVerdict.NoAnswer, V(403, FennenorRoadTrust.NameOnly));
        // A deadline leaves the verdict Unknown, while a cut connection is no answer.
        Assert.Equal(FennenorSubVerdict.Unknown, V(null, FennenorRoadTrust.None, t: FennenorSubTransport.Deadline));
        Assert.Equal(FennenorSubVerdict.NoAnswer, V(null, FennenorRoadTrust.None, t: FennenorSubTransport.Cut));

        var servers = new ServerListResponse { Servers = [new() { Code = "de", CountryFlag = "🇩🇪" }, new() { Code = "de-2", CountryFlag = "🇩🇪" }], Mode = "admin_pinned", PinnedServer = "de-2" };
        string[] remarks = ["🇩🇪 Berlin", "🇩🇪 Frankfurt-2", "🇳🇱 Amsterdam"];
        // Codes match case-insensitively: "DE-2" finds Frankfurt-2 at index 1.
        Assert.Equal(1, FennenorFreshnessService.FindProfileIndexForPick("DE-2", null, servers, remarks));
        // A remembered remark takes precedence over the code.
        Assert.Equal(2, FennenorFreshnessService.FindProfileIndexForPick("de", "🇳🇱 Amsterdam", servers, remarks));
        // Two profiles with the same flag and no exact match give -1.
        Assert.Equal(-1, FennenorFreshnessService.FindProfileIndexForPick("de", null, servers, ["🇩🇪 a", "🇩🇪 b"]));
        Assert.Equal("de-2", FennenorFreshnessService.TryMapProfileToServerCode("🇩🇪 Frankfurt-2", servers));

        var ux = new FennenorUxItem { SelectedServerCode = "de", SelectedServerRemarks = "🇩🇪 Berlin" };
        // In admin_pinned mode the selection moves to the pinned server, clears the remark and
        // returns true. Auto mode leaves it untouched.
        Assert.True(FennenorFreshnessService.ReconcileSelectedServerCode(servers, ux));
        Assert.Equal(("de-2", null), (ux.SelectedServerCode, ux.SelectedServerRemarks));
        Assert.False(FennenorFreshnessService.ReconcileSelectedServerCode(servers with { Mode = "auto", PinnedServer = "x" }, ux));
    }

    [Fact]
    public void JournalMapsShownTextBackToItsId()
    {
        Assert.Equal(nameof(ServiceLib.Resx.ResUI.MsgFennenorSubFetchFailed), FennenorUiJournal.MsgIdOf(ServiceLib.Resx.ResUI.MsgFennenorSubFetchFailed));
        // Texts outside the resources map to "Type.Member" names.
        Assert.Equal("FennenorPurchaseService.QuickPayWait", FennenorUiJournal.MsgIdOf(FennenorPurchaseService.QuickPayWait));
        Assert.Null(FennenorUiJournal.MsgIdOf("free text"));
    }

    [Fact]
    public async Task StallWatchReportsAFrozenUiThreadOnceAndAPulseByItsLateness()
    {
        var posted = new System.Collections.Concurrent.ConcurrentQueue<Action>();
        var reports = new System.Collections.Concurrent.ConcurrentQueue<long>();
        using var watch = new FennenorUiStallWatch(posted.Enqueue, null, reports.Enqueue);
        watch.SetActive(true);
        // The UI thread runs nothing: its missing pulse is reported once as a hang, not on every tick.
        for (var i = 0; i < 100 && reports.IsEmpty; i++) await Task.Delay(50);
        // Waiting three pulses more checks that the hang is not reported again.
        await Task.Delay(3 * FennenorUiStallWatch.PulseMs);
        Assert.InRange(Assert.Single(reports), FennenorUiStallWatch.HangMs, 10_000);
        // Run at last, the one pulse queued reports how late it ran; the next, run at once, is on time.
        Assert.True(posted.TryDequeue(out var pulse) && posted.IsEmpty);
        pulse();
        Assert.InRange(reports.Last(), FennenorUiStallWatch.HangMs, 10_000);
        for (var i = 0; i < 40 && posted.IsEmpty; i++) await Task.Delay(25);
        Assert.True(posted.TryDequeue(out pulse));
        pulse();
        // A pulse run on time adds no report.
        Assert.Equal(2, reports.Count);
        watch.SetActive(false);
    }

    [Fact]
    public async Task SubOriginGuardsTheStoredProfiles()
    {
        var origin = new FennenorSubOrigin(Path.Combine(Directory.CreateTempSubdirectory().FullName, FennenorSubOrigin.FileName));
        var (subId, uuid) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString());
        Task<int> Import(string remarks) => ServiceLib.Handler.ConfigHandler.AddBatchServers(new Config(),
            $$"""[{"remarks":"{{remarks}}","inbounds":[],"outbounds":[],"routing":{} }]""", subId, true);
        Assert.Equal(FennenorSubOriginState.None, await origin.StateAsync(subId, uuid));
        // On success the call returns the import's profile count.
        Assert.Equal(1, await origin.CommitImportAsync(subId, uuid, FennenorRoadTrust.Pin, () => Import("a")));
        Assert.True(FennenorSubOrigin.AllowsStoredConnect(await origin.StateAsync(subId, uuid)));
        // An unproven answer never replaces confirmed profiles, nor another account's row.
        Assert.Equal(FennenorSubOrigin.RefusedByOrigin, await origin.CommitImportAsync(subId, uuid, FennenorRoadTrust.SysRoot, () => Import("b")));
        Assert.Equal(FennenorSubOrigin.RefusedByOrigin, await origin.CommitImportAsync(subId, uuid, FennenorRoadTrust.Pin, () => Import("b"), Guid.NewGuid().ToString(), decides: false));
        // An import made without the origin record turns the state Unconfirmed.
        await Import("changed behind the record");
        Assert.Equal(FennenorSubOriginState.Unconfirmed, await origin.StateAsync(subId, uuid));
        // A SysRoot answer may replace unconfirmed profiles but does not make them connectable.
        Assert.Equal(1, await origin.CommitImportAsync(subId, uuid, FennenorRoadTrust.SysRoot, () => Import("d")));
        Assert.False(FennenorSubOrigin.AllowsStoredConnect(await origin.StateAsync(subId, uuid)));
    }

    private sealed class SilentUserinfoFetcher : ISubUserinfoFetcher
    {
        public Task<string?> FetchHeaderAsync(string url, bool blProxy = false) => Task.FromResult<string?>(null);
    }

    [Fact]
    public async Task ManualUserinfoRefreshIsDebouncedForAMinute()
    {
        // The debounce time is static, so it is reset to keep other tests out of it.
        FennenorStartupSubProbe.ResetForTests();
        var config = new Config { UiItem = new UiItem { FennenorUx = new FennenorUxItem { UseSubUserinfo = true } } };
        var t0 = DateTimeOffset.UnixEpoch;
        Assert.NotEqual(FennenorStartupProbeOutcome.Debounced, await FennenorStartupSubProbe.ForceRefreshAsync(config, new SilentUserinfoFetcher(), t0));
        // 59 seconds after a refresh is debounced and 61 is not, so the window is one minute.
        Assert.Equal(FennenorStartupProbeOutcome.Debounced, await FennenorStartupSubProbe.ForceRefreshAsync(config, new SilentUserinfoFetcher(), t0.AddSeconds(59)));
        Assert.NotEqual(FennenorStartupProbeOutcome.Debounced, await FennenorStartupSubProbe.ForceRefreshAsync(config, new SilentUserinfoFetcher(), t0.AddSeconds(61)));
        // With UseSubUserinfo off, the probe stops at the flag.
        Assert.Equal(FennenorStartupProbeOutcome.FlagOff, await FennenorStartupSubProbe.RunAsync(new Config()));
    }

    private sealed class MemoryUpdateStore : IFennenorUpdateStateStore
    {
        public FennenorUpdateState State = new();
        public FennenorUpdateState Load() => State;
        public void Save(FennenorUpdateState state) => State = state;
    }

    [Fact]
    public async Task UpdateOffersOnlyASignedFreshNewerBuildAndChecksTheDownload()
    {
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        string Envelope(long version, string name, int code, string hard = "2027-01-01T00:00:00Z", string sha = "", string keyId = "k1")
        {
            // The version code packs the name as major×1,000,000 + minor×1,000 + patch, e.g. 1.2.3
            // is 1_002_003.
            var raw = Encoding.UTF8.GetBytes($$"""{"kind":"pc","schema_version":1,"version":{{version}},"issued_at":"2026-12-01T00:00:00Z","soft_expires_at":"{{hard}}","hard_expires_at":"{{hard}}","pc":{"version_name":"{{name}}","version_code":{{code}},"sha256":"{{sha.PadRight(64, 'a')}}","size":3,"urls":["https://127.0.0.1/a.zip","https://127.0.0.1/b.zip"]} }""");
            var signer = new Ed25519Signer();
            signer.Init(true, key);
            signer.BlockUpdate(raw, 0, raw.Length);
            return JsonSerializer.Serialize(new { payload = Convert.ToBase64String(raw), sig = Convert.ToBase64String(signer.GenerateSignature()), key_id = keyId });
        }

        var body = "";
        var store = new MemoryUpdateStore();
        var ui = new List<(bool, string)>();
        var deps = new FennenorUpdateDeps(
            new Dictionary<string, string> { ["k1"] = Convert.ToHexString(key.GeneratePublicKey().GetEncoded()) },
            ["https://127.0.0.1/m/pc.json"],
            (_, _) => Task.FromResult(body),
            async (url, dest, _, _) => { await File.WriteAllTextAsync(dest, url.EndsWith("a.zip") ? "bad" : "zip"); return true; },
            store, () => DateTimeOffset.Parse("2026-12-14T00:00:00Z"), () => "1.2.3");
        var svc = new FennenorUpdateService(new Config(), (b, s) => { ui.Add((b, s)); return Task.CompletedTask; }, deps);

        body = Envelope(5, "1.3.0", 1_003_000);
        Assert.Equal(FennenorOfferStatus.Available, (await svc.CheckOfferAsync()).Status);
        // A valid envelope records its version, so lower versions are refused later.
        Assert.Equal(5, store.State.LastSeenVersion);
        body = Envelope(6, "1.2.3", 1_002_003);
        Assert.Equal(FennenorOfferStatus.UpToDate, (await svc.CheckOfferAsync()).Status);
        // Refused here: version 4 below the last seen 6, a hard expiry before the fake now, an
        // unknown key id, an altered signature, and a non-JSON body.
        foreach (var refused in new[] { Envelope(4, "1.4.0", 1_004_000), Envelope(7, "1.4.0", 1_004_000, hard: "2026-12-13T00:00:00Z"),
            Envelope(7, "1.4.0", 1_004_000, keyId: "k2"), Envelope(7, "1.4.0", 1_004_000).Replace("\"sig\":\"", "\"sig\":\"A"), "<html>" })
        {
            body = refused;
            Assert.Equal(FennenorOfferStatus.Failed, (await svc.CheckOfferAsync()).Status);
        }
        // Refused envelopes leave the last seen version unchanged.
        Assert.Equal(6, store.State.LastSeenVersion);

        // The first mirror's file fails the signed hash, the second one is handed over.
        body = Envelope(7, "1.4.0", 1_004_000, sha: Convert.ToHexStringLower(SHA256.HashData("zip"u8)));
        Assert.Equal(FennenorUpdateRunOutcome.Downloaded, await svc.CheckAsync(checkOnly: false));
        // The path handed to the UI is escaped, so it is unescaped before reading.
        var path = Uri.UnescapeDataString(ui.Single(u => u.Item1).Item2);
        Assert.Equal("zip", File.ReadAllText(path));
        File.Delete(path);
    }
}

/// <summary>The check before Connect against the backend stand-in: re-fetch the subscription, import it, refuse when inactive.</summary>
[Collection("Subscription store")]
public sealed class CoreFreshnessTests(BackendStandIn backend)
{
    /// <summary>Fetches the program's /sub address from the stand-in (the host is the shipped profile's).</summary>
    private sealed class StandInSubFetcher(HttpClient client) : ISubBodyFetcher
    {
        public Task<string> FetchAsync(string url, bool blProxy = false) => client.GetStringAsync(new Uri(url).PathAndQuery);

        public async Task<FennenorSubFetch> FetchWithUserinfoAsync(string url, bool blProxy = false)
        {
            using var answer = await client.GetAsync(new Uri(url).PathAndQuery);
            return new(await answer.Content.ReadAsStringAsync(), answer.Headers.TryGetValues("Subscription-Userinfo", out var v) ? v.First() : null);
        }
    }

    [Fact]
    public async Task RefreshBeforeConnectImportsTheSubscriptionAndRefusesWhenInactive()
    {
        var dir = Directory.CreateTempSubdirectory("fennenor-core").FullName;
        var (id, tokens, api) = backend.NewApi(dir);
        var config = new Config { UiItem = new UiItem { FennenorUx = new FennenorUxItem { UseFreshConnect = true, UseSubUserinfo = true } } };
        var svc = new FennenorFreshnessService(config, new FennenorAccountService(id, tokens, api, dir), api, new StandInSubFetcher(backend.DirectClient()));

        var outcome = await svc.RefreshBeforeConnectAsync();
        // The notice text becomes the failure message.
        Assert.True(outcome.CanConnect && outcome.DidRefresh, outcome.NoticeText);
        var row = (await AppManager.Instance.SubItems()).Single(s => FennenorFreshnessService.TryParseSubUuid(s.Url) != null);
        Assert.Contains(await AppManager.Instance.ProfileItems(row.Id), p => p.Remarks == "🇳🇱 Amsterdam-1");
        Assert.Equal(107_374_182_400, row.SubUserinfoTotal);

        using (var client = backend.DirectClient())
        {
            (await client.PostAsync($"/test/devices/{id.Get()}/trial-ends", null)).EnsureSuccessStatusCode();
        }
        var refused = await new FennenorFreshnessService(config, new FennenorAccountService(id, tokens, api, dir), api,
            new StandInSubFetcher(backend.DirectClient())).RefreshBeforeConnectAsync();
        Assert.Equal((false, FennenorFreshnessAbort.SubscriptionInactive), (refused.CanConnect, refused.Abort));
    }
}
