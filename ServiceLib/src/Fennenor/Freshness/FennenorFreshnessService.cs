/*
 * Runs one refresh round before a connect: it authenticates through the account service, resolves
 * the account uuid, and fetches a fresh /sub body. It then checks that the body can be imported,
 * imports it into the connect sub row and moves the default profile to the user's pick. When
 * stored connect is on, the round runs under a deadline and may connect on the stored profiles
 * instead. Every exit of such a round also yields one CONN journal line. Rounds, the idle warm-up
 * and the server-list refresh share the cached account state, the cached uuid, the last server
 * list and an in-flight flag. While a round runs, that flag makes server-list refreshes serve the
 * cached list. Static helpers map a picked server code or remarks to a profile index by country
 * flag and hyphenated position number.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Account.Models;
using ServiceLib.Fennenor.Roads;
using ServiceLib.Common;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;
using ServiceLib.Services;

namespace ServiceLib.Fennenor.Freshness;
/// <summary>
/// Per-instance caches make one instance the owner of its round state, so callers should share it
/// rather than create several.
/// </summary>
public sealed class FennenorFreshnessService
{
    private readonly Config _config;
    private readonly FennenorAccountService _account;
    private readonly FennenorApiClient _api;
    private readonly ISubBodyFetcher _fetcher;
    private readonly FennenorServerSnapshot _serverSnapshot;
    private readonly TimeProvider _time;
    private readonly IFennenorConnJournal _connJournal;
    /// <summary>
    /// Takes config, body, sub id and a sub flag and returns an import count; below 1 counts as a
    /// failed import, and FennenorSubOrigin.RefusedByOrigin can route a stored-connect round to the
    /// stored profiles.
    /// </summary>
    private readonly Func<Config, string, string, bool, Task<int>> _importer;
    /// <summary>
    /// Evaluated on every check, so flipping the switch takes effect on the next call without
    /// rebuilding the service.
    /// </summary>
    private readonly Func<bool> _useStoredConnect;

    // Bound on the connect-prep round when stored connect is on.
    public const int ConnectPrepDeadlineMs = 6000;

    /// <summary>
    /// Account state from the last EnsureAuthAndLoadAsync; rounds reuse it while IsActive is true
    /// and reload it otherwise.
    /// </summary>
    private AccountState? _lastState;
    /// <summary>
    /// Set only from a deciding Connection answer; cleared whenever the account state is reloaded
    /// so an old identity is not reused.
    /// </summary>
    private string? _cachedUuid;
    /// <summary>
    /// Last non-empty server list, either from a live fetch or from the snapshot file; returned
    /// whenever a refresh misses.
    /// </summary>
    private ServerListResponse? _lastServers;
    /// <summary>
    /// 0 or 1, changed only through Interlocked; 1 means a connect round owns the service.
    /// </summary>
    private int _refreshInFlight;
    /// <summary>
    /// Keeps the snapshot file to at most one read through the constructor or the round.
    /// </summary>
    private bool _snapshotTried;
    /// <summary>
    /// Becomes true only after a non-empty live server list; a snapshot read leaves it false.
    /// </summary>
    private bool _lastServersLive;

    /// <summary>
    /// Position used when a text has no hyphenated number, so a code like "de" counts as position 1
    /// and matches a remark ending in "-1".
    /// </summary>
    private const string FirstServerPosition = "1";

    /// <summary>
    /// Only config, account, api and fetcher are required; the rest fall back to the system clock,
    /// the shared journal and ConfigHandler.AddBatchServers.
    /// </summary>
    public FennenorFreshnessService(Config config, FennenorAccountService account, FennenorApiClient api,
        ISubBodyFetcher fetcher, FennenorServerSnapshot? serverSnapshot = null, TimeProvider? timeProvider = null,
        IFennenorConnJournal? connJournal = null, Func<Config, string, string, bool, Task<int>>? importer = null,
        Func<bool>? useStoredConnect = null)
    {
        _config = config;
        // The switch is read per call, not at construction.
        _useStoredConnect = useStoredConnect ?? (() => _config.UiItem?.FennenorUx?.UseStoredConnect ?? false);
        _account = account;
        _api = api;
        _fetcher = fetcher;
        _serverSnapshot = serverSnapshot;
        // Timestamps and the deadline token source both use this provider, so a test clock drives
        // elapsed times and deadline firing alike.
        _time = timeProvider ?? TimeProvider.System;
        _connJournal = connJournal ?? FennenorConnLogJournal.Instance;
        _importer = importer ?? ((c, body, subid, isSub) => ConfigHandler.AddBatchServers(c, body, subid, isSub));
        // Born only when there is something to decide on: stock pays nothing.
        if (IsStoredConnectOn)
        {
            // Reading here gives LastServers a list before any live fetch; the flag stops the
            // first round from reading the file again.
            _lastServers = serverSnapshot?.TryRead();
            _snapshotTried = true;
        }
    }

    /// <summary>
    /// Everything is built from the config directory; the account service comes from the shared
    /// plane, and the stored-connect switch is read from the road switches rather than from config.
    /// </summary>
    public static FennenorFreshnessService CreateDefault(Config config)
    {
        string configPath = Utils.GetConfigPath("");
        FennenorDeviceId deviceId = new(configPath);
        FennenorApiClient api = FennenorApiClient.CreateDefault(new FennenorTokenStore(configPath), deviceId);
        FennenorAccountService account = FennenorAccountPlane.Shared(configPath);
        FennenorServerSnapshot snapshot = new(Path.Combine(configPath, FennenorServerSnapshot.FileName));
        return new FennenorFreshnessService(config, account, api,
            FennenorSubFetchers.ForProgram(), serverSnapshot: snapshot,
            useStoredConnect: () => FennenorRoadWorld.Switches.UseStoredConnect);
    }

    public ServerListResponse? LastServers => _lastServers;

    // The inter-launch cache can answer from a backend that is not there:
    // consumers that want positive knowledge let this ask first.
    public bool LastServersAreLive => Volatile.Read(in _lastServersLive);

    /// <summary>
    /// One round: refresh before Connect. Stock → synthetic success without
    /// touching a socket. Fennenor → EnsureAuth → /me → account uuid →
    /// fresh /sub/{uuid}?server={pick|auto} → import → SetDefaultServerIndex
    /// when the pick resolves to another profile row.
    /// With stored connect on, the round runs under a deadline, may fall back to
    /// the stored profiles, and writes one CONN journal line on every exit.
    /// </summary>
    /// <param name="noStoredBudget">
    /// Deadline used when the stored profiles may not stand in; a negative value counts as zero.
    /// </param>
    public async Task<FennenorFreshnessOutcome> RefreshBeforeConnectAsync(
        CancellationToken cancellationToken = default,
        bool journalConn = true,
        TimeSpan? noStoredBudget = null)
    {
        // With fresh connect off the round returns Stock at once: no flag is taken, nothing is
        // fetched and no CONN line is written.
        if (_config.UiItem?.FennenorUx?.UseFreshConnect != true)
        {
            return FennenorFreshnessOutcome.Stock();
        }
        // Resolved once, so the stored-connect decision, the origin and the fetch all use the same
        // fetcher for the whole round.
        var fetcher = CurrentFetcher();
        var storedOn = IsStoredConnectOnWith(fetcher);
        // Start of the round; every CONN line reports milliseconds since here, and a re-settled
        // deadline subtracts the time already spent.
        var startTs = _time.GetTimestamp();

        // Covers an instance whose switch turned on after construction: the snapshot is read once,
        // and only when no list is cached yet.
        if (storedOn && !_snapshotTried)
        {
            _snapshotTried = true;
            if (_lastServers is null)
            {
                _lastServers = _serverSnapshot?.TryRead();
            }
        }

        // A second caller returns before the try block, so it never reaches the finally that
        // clears the flag still owned by the running round.
        if (Interlocked.CompareExchange(ref _refreshInFlight, 1, 0) != 0)
        {
            // Connect queued behind a running round: the story must say so instead
            // of this Connect returning without a line while another one logs.
            return FennenorFreshnessOutcome.Aborted(FennenorFreshnessAbort.AlreadyRunning, null)
                with { Conn = Line(storedOn, journalConn, "refused", "already_running", startTs) };
        }

        // The full connect-prep deadline when the stored profiles may stand in;
        // otherwise the caller's budget, never negative.
        TimeSpan BudgetFor(bool mayFallBack)
        {
            // Example: with noStoredBudget of 2 s and no stored profile to fall back on, the
            // budget is 2 s; with a fallback allowed, it is 6000 ms.
            if (mayFallBack || noStoredBudget is null)
            {
                return TimeSpan.FromMilliseconds(ConnectPrepDeadlineMs);
            }

            return noStoredBudget.Value < TimeSpan.Zero ? TimeSpan.Zero : noStoredBudget.Value;
        }

        TimeSpan budget;
        // Before the uuid is known, the fallback check uses the cached uuid; without a caller
        // budget the full deadline applies.
        if (storedOn && noStoredBudget is not null)
        {
            budget = BudgetFor(await MayFallBackToStoredAsync(fetcher, _cachedUuid).ConfigureAwait(false));
        }
        else
        {
            budget = TimeSpan.FromMilliseconds(ConnectPrepDeadlineMs);
        }

        // Only stored-connect rounds get a deadline; linking it with the caller token means either
        // one cancels the auth, uuid and fetch steps.
        var deadline = storedOn ? new CancellationTokenSource(budget, _time) : null;
        var linked = deadline is null
            ? null
            : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        var gate = linked?.Token ?? cancellationToken;
        try
        {
            // UiItem and FennenorUx are non-null here, because the check at the top of the round
            // only passes when both exist.
            var ux = _config.UiItem.FennenorUx;
            var state = _lastState;
            // Reloading the state also drops the cached uuid, since the account behind it may have
            // changed.
            if (state?.IsActive != true)
            {
                state = _lastState = await _account.EnsureAuthAndLoadAsync(gate).ConfigureAwait(false);
                _cachedUuid = null;
            }

            var subscription = state?.Me?.Subscription;
            var haveSub = subscription is not null;
            // True when offline or when /me does not say it is non-deciding (a missing Decides
            // counts as deciding).
            var onStoreSide = state?.Phase == AccountPhase.Offline || state?.Me?.Decides != false;
            // Refuses only when all of these hold: there is a subscription, the account is not
            // active, the state is on the store side, and the card resolver with the stored expiry
            // does not yield Active; the reason tells an offline cached expiry from a live
            // inactive account.
            if (haveSub && state?.IsActive != true && onStoreSide &&
                FennenorCardStateResolver.Resolve(state, await FennenorPlaneBReader.LoadRenderableExpireAsync(_config).ConfigureAwait(false)) !=
                FennenorHomeCardState.Active)
            {
                return AbortAndLog(FennenorFreshnessAbort.SubscriptionInactive, ResUI.MsgFennenorSubscriptionInactive, "me-inactive") with
                {
                    Conn = Line(storedOn, journalConn, "refused", state.Phase == AccountPhase.Offline ? "cached_expired" : "inactive_live", startTs),
                };
            }

            // The connect row is picked among sub items whose URL yields a /sub uuid on an own
            // host.
            var row = await FindFennenorSubItemAsync().ConfigureAwait(false);
            var rowUuid = TryParseSubUuid(row?.Url);
            // Prefers the uuid from the account Connection answer and falls back to the uuid in
            // the stored row's path.
            var uuid = await ResolveAccountUuidAsync(haveSub, rowUuid, gate).ConfigureAwait(false) ?? rowUuid;
            if (string.IsNullOrEmpty(uuid))
            {
                // Only with neither a subscription nor a stored row does the round fall back to
                // Stock; any other missing uuid is refused.
                if (!haveSub && row is null)
                {
                    // No account and no internal sub row (real first-run state): today's behaviour.
                    return FennenorFreshnessOutcome.Stock();
                }

                return AbortAndLog(FennenorFreshnessAbort.FetchFailed, ResUI.MsgFennenorSubFetchFailed, "identity-unreachable")
                    with { Conn = Line(storedOn, journalConn, "refused", "identity_unreachable", startTs) };
            }

            // Now that the uuid is known, the fallback check is run again; if the budget changes,
            // the deadline is moved to what remains of it.
            if (storedOn && noStoredBudget is not null)
            {
                var settled = BudgetFor(await MayFallBackToStoredAsync(fetcher, uuid).ConfigureAwait(false));
                if (settled != budget)
                {
                    budget = settled;
                    var left = budget - _time.GetElapsedTime(startTs);
                    // Example: budget moves from 2 s to 6000 ms after 500 ms elapsed, so the
                    // deadline fires in 5.5 s; if more than the new budget has passed, it fires at
                    // once.
                    deadline!.CancelAfter(left > TimeSpan.Zero ? left : TimeSpan.Zero);
                }
            }

            var remoteUrl = Global.FennenorApiBase + "/sub/" + uuid;
            // The row URL has no query, while the fetch adds the picked code or "auto"; the row is
            // later created from remoteUrl, so the query never reaches it.
            var fetchUrl = remoteUrl + "?server=" + (ux.SelectedServerCode.IsNullOrEmpty() ? "auto" : ux.SelectedServerCode);
            string? body;
            string? subUserinfo = null;
            FennenorRoadTrust fetchTrust = FennenorRoadTrust.None;
            bool fetchDecides = true;
            FennenorSubTransport? subTransport = null;
            if (storedOn)
            {
                // The deadline inside this call yields a Deadline transport result rather than an
                // exception; only a null result is refused here as a user cancel.
                var sub = await FetchSubWithinDeadlineAsync(fetcher, fetchUrl, deadline!, budget, startTs, cancellationToken).ConfigureAwait(false);
                if (sub is null)
                {
                    return AbortAndLog(FennenorFreshnessAbort.FetchFailed, ResUI.MsgFennenorSubFetchFailed, "cancel-user")
                        with { Conn = Line(storedOn, journalConn, "refused", "cancel_user", startTs) };
                }

                subTransport = sub.Outcome;
                // Fresh continues to import, NoAnswer connects on stored profiles, and a trusted
                // refusal ends the round.
                switch (ClassifySubAnswer(sub))
                {
                    case FennenorSubVerdict.ServerSaidNo:
                        return AbortAndLog(FennenorFreshnessAbort.ServerSaidNo, ResUI.MsgFennenorSubFetchFailed, "server-said-no")
                            with { SubTransport = subTransport, Conn = Line(storedOn, journalConn, "refused", "server_said_no", startTs) };
                    case FennenorSubVerdict.NoAnswer:
                        return await ConnectStoredAsync(fetcher, row, uuid, ux, sub.Outcome, startTs, journalConn).ConfigureAwait(false);
                    case FennenorSubVerdict.Fresh:
                        body = sub.Body;
                        subUserinfo = sub.UserinfoHeader;
                        fetchTrust = sub.Trust;
                        fetchDecides = sub.Decides;
                        break;
                    // Unknown lands here, including a fired deadline, so a deadline ends the round
                    // refused rather than falling back to stored profiles.
                    default:
                        return AbortAndLog(FennenorFreshnessAbort.FetchFailed, ResUI.MsgFennenorSubFetchFailed, "unknown-answer")
                            with { SubTransport = subTransport, Conn = Line(storedOn, journalConn, "refused", "unknown", startTs) };
                }
            }
            else if (fetcher.Origin is not null)
            {
                var synced = await fetcher.FetchResultAsync(fetchUrl).ConfigureAwait(false);
                var fetched = FennenorSubFetcherViaRoads.IsAnswered2xx(synced);
                body = fetched ? synced.Body : null;
                subUserinfo = fetched ? synced.UserinfoHeader : null;
                fetchTrust = synced.Trust;
                fetchDecides = synced.Decides;
            }
            else
            {
                // Plain fetcher: no trust is reported, so the import goes straight through
                // _importer.
                var fetched = await fetcher.FetchWithUserinfoAsync(fetchUrl).ConfigureAwait(false);
                body = fetched.Body;
                subUserinfo = fetched.UserinfoHeader;
            }
            // An empty or non-importable body stops the round before anything is written to the
            // sub row.
            if (string.IsNullOrEmpty(body))
            {
                return AbortAndLog(FennenorFreshnessAbort.FetchFailed, ResUI.MsgFennenorSubFetchFailed, "empty-body");
            }

            if (!IsImportableSubBody(body))
            {
                return AbortAndLog(FennenorFreshnessAbort.ImportFailed, ResUI.MsgFennenorSubFetchFailed, "non-importable-body");
            }

            // A first fresh import creates the sub row from the query-less URL, then looks it up
            // again to get its Id.
            if (row is null)
            {
                if (await ConfigHandler.AddSubItem(_config, remoteUrl).ConfigureAwait(false) < 0)
                {
                    return AbortAndLog(FennenorFreshnessAbort.ImportFailed, ResUI.MsgFennenorSubFetchFailed, "add-subitem-failed")
                        with { Conn = Line(storedOn, journalConn, "refused", "import_failed", startTs) };
                }

                row = await FindFennenorSubItemAsync().ConfigureAwait(false);
            }

            if (row is null || string.IsNullOrEmpty(row.Id))
            {
                return AbortAndLog(FennenorFreshnessAbort.ImportFailed, ResUI.MsgFennenorSubFetchFailed, "subitem-missing")
                    with { Conn = Line(storedOn, journalConn, "refused", "import_failed", startTs) };
            }

            var importSubId = row.Id;
            int imported;
            // The origin gets the row, uuid, trust and Decides and runs the importer itself
            // through the deferred call; it returns an import count or RefusedByOrigin.
            if (fetcher.Origin is { } origin)
            {
                imported = await origin.CommitImportAsync(
                    importSubId, uuid, fetchTrust,
                    () => _importer(_config, body, importSubId, true),
                    TryParseSubUuid(row.Url),
                    fetchDecides).ConfigureAwait(false);
            }
            else
            {
                imported = await _importer(_config, body, importSubId, true).ConfigureAwait(false);
            }

            // Refusal by the origin only falls back to stored profiles when stored connect is on;
            // subTransport is always set in that case, and Answered is the fallback value.
            if (imported == FennenorSubOrigin.RefusedByOrigin && storedOn)
                return await ConnectStoredAsync(fetcher, row, uuid, ux, subTransport ?? FennenorSubTransport.Answered, startTs, journalConn).ConfigureAwait(false);

            if (imported < 1)
            {
                return AbortAndLog(FennenorFreshnessAbort.ImportFailed, ResUI.MsgFennenorSubFetchFailed, "import-zero")
                    with { Conn = Line(storedOn, journalConn, "refused", "import_failed", startTs) };
            }

            // The row is read again after import so the userinfo header is saved against the
            // current row.
            row = await AppManager.Instance.GetSubItem(importSubId).ConfigureAwait(false);
            if (row is not null)
            {
                await FennenorSubUserinfoCapture.TryPersistAsync(_config, row, subUserinfo).ConfigureAwait(false);
            }

            // Pick by remarks first, then by server code.
            if (ux.SelectedServerCode.IsNotEmpty() || ux.SelectedServerRemarks.IsNotEmpty())
            {
                // The pick is matched against the profiles just imported; an empty import list
                // leaves the default untouched.
                var profilesNow = await AppManager.Instance.ProfileItems(importSubId).ConfigureAwait(false);
                if (profilesNow is { Count: > 0 })
                {
                    var idx = FindProfileIndexForPick(
                        ux.SelectedServerCode, ux.SelectedServerRemarks, _lastServers,
                        [.. profilesNow.Select(p => p.Remarks)]);
                    // The default moves only when the pick resolves and points at a different
                    // profile than the current one.
                    if (idx >= 0 && profilesNow[idx].IndexId != _config.IndexId)
                    {
                        await ConfigHandler.SetDefaultServerIndex(_config, profilesNow[idx].IndexId)
                            .ConfigureAwait(false);
                    }
                    Logging.SaveLog($"Fennenor pick applied: pick={(ux.SelectedServerCode.IsNullOrEmpty() ? "auto" : ux.SelectedServerCode)} " +
                        $"remarks={(ux.SelectedServerRemarks.IsNotEmpty() ? "yes" : "no")} idx={idx} " +
                        $"engine={(idx >= 0 ? profilesNow[idx].Remarks : "unchanged")}");
                }
            }

            // Both events are published after every successful import so the UI reloads profiles
            // and subscriptions.
            AppEvents.ProfilesRefreshRequested.Publish();
            AppEvents.SubscriptionsRefreshRequested.Publish();
            // A CONN line is attached only when stored connect is on; Line would return null
            // otherwise as well.
            return storedOn
                ? FennenorFreshnessOutcome.Refreshed() with { SubTransport = subTransport, Conn = Line(storedOn, journalConn, "fresh", "ok", startTs) }
                : FennenorFreshnessOutcome.Refreshed();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only exceptions of these two types are turned into a refused round; other exceptions
            // propagate after the finally runs.
            Logging.SaveLog("FennenorFreshness RefreshBeforeConnect", ex);
            return FennenorFreshnessOutcome.Aborted(FennenorFreshnessAbort.FetchFailed, ResUI.MsgFennenorSubFetchFailed)
                with { Conn = Line(storedOn, journalConn, "refused", "unknown", startTs) };
        }
        finally
        {
            // The flag is cleared before disposal, and the linked source is disposed before the
            // deadline it depends on.
            Interlocked.Exchange(ref _refreshInFlight, 0);
            linked?.Dispose();
            deadline?.Dispose();
        }
    }

    // Logs the abort reason and where it happened.
    private static FennenorFreshnessOutcome AbortAndLog(FennenorFreshnessAbort reason, string noticeText, string @where)
    {
        // Returns an outcome without a CONN line; each caller that needs one adds it with a
        // with-expression.
        Logging.SaveLog($"FennenorFreshness abort: {reason} @ {@where}");
        return FennenorFreshnessOutcome.Aborted(reason, noticeText);
    }

    /// <summary>
    /// Idle pre-warm: EnsureAuth + /me and the account uuid. No /sub fetch, no import.
    /// </summary>
    public async Task WarmAsync(CancellationToken cancellationToken = default)
    {
        // Unlike a round, warm-up always reloads the account state and clears the cached uuid,
        // then resolves the uuid so a deciding answer is cached for the next round.
        if (_config.UiItem?.FennenorUx?.UseFreshConnect != true)
        {
            return;
        }

        try
        {
            _lastState = await _account.EnsureAuthAndLoadAsync(cancellationToken).ConfigureAwait(false);
            _cachedUuid = null;
            var hasSub = _lastState?.Me?.Subscription is not null;
            var row = await FindFennenorSubItemAsync().ConfigureAwait(false);
            _ = await ResolveAccountUuidAsync(hasSub, TryParseSubUuid(row?.Url), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Logging.SaveLog("FennenorFreshness Warm", ex);
        }
    }

    /// <summary>Fetches the server list; on any miss the last known list is served.</summary>
    public async Task<ServerListResponse?> RefreshServerListAsync(CancellationToken cancellationToken = default, [CallerMemberName] string caller = "")
    {
        // With fresh connect off, or while a round holds the flag, the cached list is returned
        // without any request.
        if (_config.UiItem?.FennenorUx?.UseFreshConnect != true)
            return _lastServers;
        // A connect round is running: serve the last list instead of a second fetch.
        if (Volatile.Read(in _refreshInFlight) != 0)
            return _lastServers;

        try
        {
            var resp = await _api.ServersAsync(cancellationToken).ConfigureAwait(false);
            // An empty or missing list never replaces the cache, so a good list survives an empty
            // answer.
            if (resp?.Servers is null || resp.Servers.Count == 0)
            {
                return _lastServers;
            }

            _lastServers = resp;
            Volatile.Write(ref _lastServersLive, true);
            var ux = _config.UiItem.FennenorUx;
            var decides = resp.Decides;
            // The snapshot on disk is replaced only by a deciding answer while stored connect is
            // on.
            if (IsStoredConnectOn && decides)
                _serverSnapshot?.TryWrite(resp);
            var priorPick = ux.SelectedServerCode;
            var pickHadRemarks = ux.SelectedServerRemarks.IsNotEmpty();
            // Only a deciding answer may overwrite the user's pick; config is saved only when the
            // pick actually changed.
            var reconciled = decides && ReconcileSelectedServerCode(resp, ux);
            if (reconciled)
            {
                await ConfigHandler.SaveConfig(_config).ConfigureAwait(false);
            }

            Logging.SaveLog($"Fennenor plane refresh: mode={resp.Mode ?? "-"} pin={resp.PinnedServer ?? "-"} " +
                $"pick={(priorPick.IsNullOrEmpty() ? "auto" : priorPick)} remarks={(pickHadRemarks ? "yes" : "no")} " +
                $"action={(reconciled ? "overwritten" : "kept")} caller={caller}");
            return resp;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Logging.SaveLog("FennenorFreshness RefreshServerList", ex);
            return _lastServers;
        }
    }

    // An admin-pinned list overwrites the picked server code and clears the picked remarks.
    public static bool ReconcileSelectedServerCode(ServerListResponse resp, FennenorUxItem ux)
    {
        // Example: mode "admin_pinned", pin "a-2", pick "b-1" → pick becomes "a-2", remarks
        // cleared, returns true; an already matching pick returns false and saves nothing.
        if (resp.Mode != "admin_pinned")
        {
            return false;
        }

        var pinned = resp.PinnedServer;
        if (string.Equals(ux.SelectedServerCode, pinned, StringComparison.Ordinal))
        {
            return false;
        }

        ux.SelectedServerCode = pinned;
        ux.SelectedServerRemarks = null;
        return true;
    }

    // Maps a profile's remarks to a server code by country flag and position number; only a unique match counts.
    public static string? TryMapProfileToServerCode(string? profileRemarks, ServerListResponse? servers)
    {
        // Example: a server with code "de-2" and flag F matches a remark containing F and "-2"; a
        // second server with the same flag and number makes the result null.
        if (profileRemarks.IsNullOrEmpty() || servers?.Servers is not { Count: > 0 })
        {
            return null;
        }

        var remarkNumber = CountryPositionNumber(profileRemarks);
        var matches = servers.Servers
            .Where(s => s.Code.IsNotEmpty() && s.CountryFlag.IsNotEmpty()
                && profileRemarks.Contains(s.CountryFlag, StringComparison.Ordinal)
                && string.Equals(CountryPositionNumber(s.Code), remarkNumber, StringComparison.Ordinal))
            .ToList();
        if (matches.Count != 1)
        {
            return null;
        }

        return matches[0].Code;
    }

    /// <summary>
    /// An exact ordinal remarks match wins, and duplicates resolve to the first index; without one,
    /// the index comes from the server code.
    /// </summary>
    public static int FindProfileIndexForPick(string? code, string? remarks, ServerListResponse? servers, IReadOnlyList<string> profileRemarks)
    {
        if (remarks.IsNotEmpty())
        {
            for (var i = 0; i < profileRemarks.Count; i++)
            {
                if (string.Equals(profileRemarks[i], remarks, StringComparison.Ordinal))
                {
                    return i;
                }
            }
        }

        return TryFindProfileIndexForServerCode(code, servers, profileRemarks);
    }

    public static int TryFindProfileIndexForServerCode(string? code, ServerListResponse? servers, IReadOnlyList<string> profileRemarks)
    {
        if (code.IsNullOrEmpty() || servers?.Servers is null || profileRemarks.Count == 0)
        {
            return -1;
        }

        // Code lookup ignores case and takes the first server listed; a server without a flag
        // cannot be matched to any remark.
        var server = servers.Servers.FirstOrDefault(s => string.Equals(s.Code, code, StringComparison.OrdinalIgnoreCase));
        if (server is null || server.CountryFlag.IsNullOrEmpty())
        {
            return -1;
        }

        var serverNumber = CountryPositionNumber(server.Code);
        var hits = new List<int>();
        for (var i = 0; i < profileRemarks.Count; i++)
        {
            var remark = profileRemarks[i];
            if (!remark.IsNullOrEmpty()
                && remark.Contains(server.CountryFlag, StringComparison.Ordinal)
                && string.Equals(CountryPositionNumber(remark), serverNumber, StringComparison.Ordinal))
            {
                hits.Add(i);
            }
        }

        // No hit or several hits return -1, so an ambiguous remark never selects a profile.
        if (hits.Count != 1)
        {
            return -1;
        }

        return hits[0];
    }

    /// <summary>
    /// Whether the stored profiles may stand in for a fresh fetch: false with no stored
    /// row or no profiles; otherwise the origin decides. A fault counts as allowed.
    /// </summary>
    private static async Task<bool> MayFallBackToStoredAsync(ISubBodyFetcher fetcher, string? accountUuid)
    {
        // No stored row or no stored profiles means no fallback; without an origin, stored
        // profiles are allowed.
        try
        {
            var row = await FindFennenorSubItemAsync().ConfigureAwait(false);
            if (row is null || string.IsNullOrEmpty(row.Id))
            {
                return false;
            }

            var profiles = await AppManager.Instance.ProfileItems(row.Id).ConfigureAwait(false);
            if (profiles is not { Count: > 0 })
            {
                return false;
            }

            var origin = fetcher.Origin;
            if (origin is null)
            {
                return true;
            }
            // The origin's first-run setup runs before its state is read, and a missing uuid falls
            // back to the row's path uuid.
            await origin.EnsureFirstRunAsync().ConfigureAwait(false);
            return FennenorSubOrigin.AllowsStoredConnect(await origin.StateAsync(row.Id, accountUuid ?? TryParseSubUuid(row.Url)).ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            Logging.SaveLog("FennenorFreshness stored check fault: " + ex.GetType().Name);
            return true;
        }
    }

    /// <summary>
    /// Turns a /sub fetch into a verdict: an importable 2xx is fresh; transport
    /// failures, 5xx, 408, 425 and 429 are no answer; other 2xx and 4xx answers
    /// count as the server saying no only when the road is proven trusted.
    /// </summary>
    public static FennenorSubVerdict ClassifySubAnswer(FennenorSubFetchResult result)
    {
        // A fired deadline is Unknown rather than NoAnswer, so the round refuses instead of
        // connecting on stored profiles.
        if (result.Outcome == FennenorSubTransport.Deadline)
        {
            return FennenorSubVerdict.Unknown;
        }

        if (result.Outcome != FennenorSubTransport.Answered)
        {
            return FennenorSubVerdict.NoAnswer;
        }

        switch (result.Status)
        {
            // Case order matters: an importable 2xx is fresh first; then an untrusted
            // non-importable 2xx is no answer, and a trusted one is a refusal. Example: 404 on an
            // unproven road → NoAnswer; 404 on a proven road → ServerSaidNo; 3xx → Unknown.
            case >= 200 and < 300 when IsImportableSubBody(result.Body):
                return FennenorSubVerdict.Fresh;
            case >= 200 and < 300 when !result.IsProvenTrust:
                return FennenorSubVerdict.NoAnswer;
            case >= 200 and < 300:
                return FennenorSubVerdict.ServerSaidNo;
            case >= 500 and < 600 or 429 or 425 or 408:
                return FennenorSubVerdict.NoAnswer;
            case >= 400 and < 500 when !result.IsProvenTrust:
                return FennenorSubVerdict.NoAnswer;
            case >= 400 and < 500:
                return FennenorSubVerdict.ServerSaidNo;
            default:
                return FennenorSubVerdict.Unknown;
        }
    }

    public static bool IsImportableSubBody(string body)
    {
        if (body.IsNullOrEmpty())
        {
            return false;
        }

        // Each element is reserialized and parsed as a JsonObject; an element that is not an
        // object is skipped.
        var configs = JsonUtils.Deserialize<object[]>(body);
        if (configs is not { Length: > 0 })
        {
            return false;
        }

        // A /sub answer is a JSON array of full configs: one of them needs inbounds
        // and outbounds, plus routing or both route and dns.
        foreach (var config in configs)
        {
            if (JsonUtils.ParseJson(JsonUtils.Serialize(config, true, false)) is not JsonObject json)
            {
                continue;
            }

            // A key holding JSON null reads as null through the node indexer, so it counts as
            // missing. Example: inbounds, outbounds and route without dns → false; adding dns →
            // true.
            var hasTunnelIn = json["inbounds"] is not null;
            var hasTunnelOut = json["outbounds"] is not null;
            if (!hasTunnelIn || !hasTunnelOut)
            {
                continue;
            }

            var hasRouting = json["routing"] is not null;
            var hasSingBoxRoute = json["route"] is not null && json["dns"] is not null;
            if (hasRouting || hasSingBoxRoute)
            {
                return true;
            }
        }

        return false;
    }

    public static string? TryParseSubUuid(string? url)
    {
        if (url.IsNullOrEmpty())
        {
            return null;
        }

        // Only own hosts count; the path must be /sub/{guid} with "sub" in any case, and the query
        // is ignored.
        var u = Utils.TryUri(url);
        if (u is null || !IsFennenorHost(u.IdnHost))
        {
            return null;
        }

        var segments = u.AbsolutePath.Trim('/').Split('/');
        if (segments.Length < 2 || !segments[0].Equals("sub", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The guid comes back in lowercase hyphenated form, so uuids from row URLs and from the
        // Connection answer compare equal.
        return Guid.TryParse(segments[1], out var g) ? g.ToString("D") : null;
    }

    /// <summary>
    /// Shared bodiless result with no trust; the Deadline transport makes ClassifySubAnswer return
    /// Unknown.
    /// </summary>
    private static readonly FennenorSubFetchResult DeadlineResult = new(null, null, FennenorRoadTrust.None, FennenorSubTransport.Deadline, null);

    /// <summary>
    /// The budget is passed as the fetch timeout and the linked token as cancel; only the
    /// deadline's cancellation becomes DeadlineResult, while a caller cancel alone propagates to
    /// the round.
    /// </summary>
    private async Task<FennenorSubFetchResult> FetchSubWithinDeadlineAsync(ISubBodyFetcher fetcher, string url, CancellationTokenSource deadline, TimeSpan budget, long startTs, CancellationToken caller)
    {
        using var gate = CancellationTokenSource.CreateLinkedTokenSource(caller, deadline.Token);
        try
        {
            return await fetcher.FetchResultAsync(url, false, budget, gate.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested)
        {
            Logging.SaveLog($"FennenorFreshness: connect prep deadline fired at {(long)_time.GetElapsedTime(startTs).TotalMilliseconds} ms, budget {(long)budget.TotalMilliseconds} ms");
            return DeadlineResult;
        }
    }

    /// <summary>
    /// Builds a bodiless, untrusted result that carries only the given transport outcome.
    /// </summary>
    private static FennenorSubFetchResult Transport(FennenorSubTransport outcome) =>
        new(null, null, FennenorRoadTrust.None, outcome, null);

    /// <summary>
    /// Connect on the stored profiles: refused when none are stored, when the origin
    /// does not allow it, or when the pick does not resolve to a stored profile.
    /// </summary>
    private async Task<FennenorFreshnessOutcome> ConnectStoredAsync(ISubBodyFetcher fetcher, SubItem? subItem, string uuid, FennenorUxItem ux, FennenorSubTransport cause, long startTs, bool journalConn)
    {
        // With no row Id there are no profiles, and the round is refused as no_stored.
        var profiles = subItem is null || subItem.Id.IsNullOrEmpty()
            ? null
            : await AppManager.Instance.ProfileItems(subItem.Id).ConfigureAwait(false);
        if (profiles is not { Count: > 0 })
        {
            return AbortAndLog(FennenorFreshnessAbort.FetchFailed, ResUI.MsgFennenorSubFetchFailed, "no-stored") with
            {
                SubTransport = cause,
                Conn = Line(true, journalConn, "refused", "no_stored", startTs),
            };
        }

        var originStore = fetcher.Origin;
        if (originStore is not null)
        {
            await originStore.EnsureFirstRunAsync().ConfigureAwait(false);
        }
        // Without an origin the state is None; AllowsStoredConnect then decides whether stored
        // profiles may be used.
        var storeState = originStore is null
            ? FennenorSubOriginState.None
            : await originStore.StateAsync(subItem!.Id, uuid).ConfigureAwait(false);
        var originWire = OriginWire(storeState);
        if (!FennenorSubOrigin.AllowsStoredConnect(storeState))
        {
            return AbortAndLog(FennenorFreshnessAbort.FetchFailed, ResUI.MsgFennenorSubFetchFailed, "stored-unconfirmed") with
            {
                SubTransport = cause,
                Conn = Line(true, journalConn, "refused", "stored_unconfirmed", startTs, originWire),
            };
        }

        if (ux.SelectedServerCode.IsNotEmpty() || ux.SelectedServerRemarks.IsNotEmpty())
        {
            // A pick that matches no stored profile refuses the connect rather than using
            // whichever profile is the default; with no pick, the current default stays.
            var index = FindProfileIndexForPick(ux.SelectedServerCode, ux.SelectedServerRemarks, _lastServers, [.. profiles.Select(p => p.Remarks)]);
            if (index < 0)
            {
                return AbortAndLog(FennenorFreshnessAbort.PickUnresolved, ResUI.CheckServerSettings, "pick-unresolved") with
                {
                    SubTransport = cause,
                    Conn = Line(true, journalConn, "refused", "pick_unresolved", startTs, originWire),
                };
            }

            if (profiles[index].IndexId != _config.IndexId)
            {
                await ConfigHandler.SetDefaultServerIndex(_config, profiles[index].IndexId).ConfigureAwait(false);
                AppEvents.ProfilesRefreshRequested.Publish();
            }
        }

        Logging.SaveLog($"Fennenor stored connect: cause={cause} pick={PickLabel(ux)}");
        return FennenorFreshnessOutcome.Stored() with
        {
            SubTransport = cause,
            Conn = Line(true, journalConn, "stored", "ok", startTs, originWire),
        };
    }

    /// <summary>
    /// Maps the origin state to the text written in the CONN line; any other value becomes "none".
    /// </summary>
    internal static string? OriginWire(FennenorSubOriginState state) => state switch
    {
        FennenorSubOriginState.Confirmed => "confirmed",
        FennenorSubOriginState.Inherited => "inherited",
        FennenorSubOriginState.Unconfirmed => "unconfirmed",
        _ => "none",
    };

    private static string PickLabel(FennenorUxItem ux) =>
        ux.SelectedServerCode.IsNotEmpty() ? ux.SelectedServerCode! : "auto";

    // One CONN line for the round; written to the journal when asked.
    private FennenorConnLine? Line(bool on, bool write, string source, string reason, long startTs, string? origin = null)
    {
        // Stock rounds get no line and write nothing to the journal.
        if (!on)
        {
            return null;
        }

        // Milliseconds are measured at the moment the line is built, so they cover everything the
        // round did up to that exit.
        var line = new FennenorConnLine(source, reason, PickLabel(_config.UiItem!.FennenorUx!), (long)_time.GetElapsedTime(startTs).TotalMilliseconds, origin);
        if (write)
        {
            JournalConn(line);
        }

        return line;
    }

    /// <summary>
    /// Writes one CONN line to the journal; a journal fault is logged, never thrown.
    /// </summary>
    public void JournalConn(FennenorConnLine line)
    {
        // The journal is written outside the round's error handling; any fault here is only
        // logged, so a journal error cannot change an outcome.
        try
        {
            _connJournal.Conn(line.Source, line.Reason, line.Pick, line.Ms, line.Origin);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Fennenor CONN journal", ex);
        }
    }

    /// <summary>
    /// Stored connect needs the switch, a fetcher that reports its road trust, and an origin store.
    /// The fetcher is resolved per call.
    /// </summary>
    private bool IsStoredConnectOn => IsStoredConnectOnWith(CurrentFetcher());

    /// <summary>
    /// Through a caller-resolved fetcher, so one round decides on one fetcher throughout.
    /// </summary>
    private bool IsStoredConnectOnWith(ISubBodyFetcher fetcher)
        => _useStoredConnect() && fetcher.ReportsRoadTrust && fetcher.Origin is not null;

    /// <summary>
    /// A program fetcher is resolved on every call, so a change of road is picked up by the next
    /// round.
    /// </summary>
    private ISubBodyFetcher CurrentFetcher()
        => _fetcher is FennenorProgramSubFetcher programFetcher ? programFetcher.Resolve() : _fetcher;

    /// <summary>
    /// Compares the host ordinally, ignoring case, against every own host.
    /// </summary>
    internal static bool IsFennenorHost(string? host) =>
        Roads.FennenorBaked.OwnHosts.Any(h => host.Equals(h, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The selector keeps only items whose URL yields a /sub uuid on an own host.
    /// </summary>
    private static async Task<SubItem?> FindFennenorSubItemAsync()
    {
        var subs = await AppManager.Instance.SubItems().ConfigureAwait(false);
        return FennenorPlaneBSelector.SelectConnectSub(subs, url => TryParseSubUuid(url) is not null);
    }

    /// <summary>
    /// The account uuid from /Connection, cached when the answer decides. A non-deciding
    /// answer prefers the stored row's uuid; a missing or non-UUID field yields null.
    /// </summary>
    /// <param name="rowUuid">The stored /sub path uuid: preferred when the Connection uuid is not authoritative.</param>
    private async Task<string?> ResolveAccountUuidAsync(bool hasAccountSubscription, string? rowUuid, CancellationToken ct)
    {
        // A cached uuid is returned before the subscription check and without any request.
        if (_cachedUuid.IsNotEmpty())
        {
            return _cachedUuid;
        }

        if (!hasAccountSubscription)
        {
            return null;
        }

        try
        {
            var conn = await _api.ConnectionAsync(ct).ConfigureAwait(false);
            var uuidField = conn?.Uuid;
            if (uuidField.IsNotEmpty() && Guid.TryParse(uuidField, out var parsed))
            {
                // A non-deciding answer prefers the stored row's uuid and is never cached, so the
                // next round asks again.
                if (!conn!.Decides)
                {
                    return rowUuid.IsNotEmpty() ? rowUuid : parsed.ToString("D");
                }

                _cachedUuid = parsed.ToString("D");
                return _cachedUuid;
            }

            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Logging.SaveLog("FennenorFreshness ResolveAccountUuid", ex);
            return null;
        }
    }

    // First hyphenated digit run, "1" when there is none. Only EXACT number
    // equality is decidable -- never substring (Belize-1 must not match Belize-10).
    private static string CountryPositionNumber(string text) => FirstHyphenNumber(text) ?? FirstServerPosition;

    /// <summary>
    /// First "-digits" ending at a word boundary: "de-10" → "10", "a-b-3" → "3", "de-1a" → no
    /// match, and the caller then uses "1".
    /// </summary>
    private static string? FirstHyphenNumber(string text)
    {
        var match = Regex.Match(text, @"-(\d+)\b");
        return match.Success ? match.Groups[1].Value : null;
    }
}
