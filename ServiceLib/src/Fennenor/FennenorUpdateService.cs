using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ServiceLib.Fennenor.Roads;
using ServiceLib.Common;
using ServiceLib.Events;
using ServiceLib.Models.Configs;
using ServiceLib.Resx;

namespace ServiceLib.Fennenor;

/// <summary>
/// FENNENOR PC updater orchestration. This service holds the pinned-key envelope
/// check, the monotonic/rollback/freshness rules and the core-file repair
/// handoff. The crypto envelope itself (detached signature + pinned keys) lives
/// in <see cref="FennenorSignedEnvelope"/>.
/// </summary>
public sealed class FennenorUpdateService
{
    private static readonly string _tag = "FennenorUpdateService";
    #region constants

    /// <summary>String-response cap (1 MB).</summary>
    private const long ResponseCapBytes = 1_000_000;

    /// <summary>Zip-size sanity cap against a corrupt/absurd signed size.</summary>
    private const long ZipSizeSanityCap = 500_000_000;

    /// <summary>Minimum interval between silent pull checks, used by
    /// <see cref="SilentCheckIfDueAsync"/>.</summary>
    private const int SilentThrottleHours = 24;

    /// <summary>Max accepted major/minor/patch component:
    /// major ≤ 9999, minor/patch ≤ 999. Components beyond this would overflow the
    /// positional pack back to a collision with a lower version.</summary>
    private const int MaxVersionComponent = 999;
    private const int MaxMajorComponent = 9999;

    /// <summary>
    /// Hard bound on blocking on a single zip download attempt through one route.
    /// </summary>
    private const int DownloadBlockTimeoutSeconds = 30;

    #endregion constants



    private readonly Config _config;
    private readonly Func<bool, string, Task> _updateUI;
    private readonly FennenorUpdateDeps _deps;

    /// <summary>
    /// Optional zip-download progress sink (0–100). Progress only — it never
    /// enters any verification/selection logic.
    /// </summary>
    public IProgress<int>? DownloadProgress { get; set; }

    public FennenorUpdateService(Config config, Func<bool, string, Task> updateUI)
        : this(config, updateUI, BuildProductionDeps()) { }

    /// <summary>Test/composition seam: every effect comes from <paramref name="deps"/>.</summary>
    public FennenorUpdateService(Config config, Func<bool, string, Task> updateUI, FennenorUpdateDeps deps)
    {
        _config = config;
        _updateUI = updateUI;
        _deps = deps;
    }

    internal static FennenorUpdateDeps BuildProductionDeps()
    {
        var urls = new List<string> { Global.FennenorUpdateManifestUrl };

        Func<string, CancellationToken, Task<string?>> fetcher = async (url, ct) =>
            await CappedFetchManifestAsync(url, ct);

        Func<string, string, IProgress<int>?, CancellationToken, Task<bool>> downloader =
            static (url, dest, progress, ct) => ProdDownloadAsync(url, dest, progress, ct);

        return new FennenorUpdateDeps(
            PinnedKeysHex: FennenorUpdateKeys.Pinned,
            ManifestUrls: urls,
            FetchManifest: fetcher,
            DownloadFile: downloader,
            Store: new FileStateStore(),
            NowUtc: static () => DateTimeOffset.UtcNow,
            InstalledVersionName: Utils.GetVersionInfo)
        {
            // The road world, when one is running.
            Sources = FennenorRoadWorld.Current is { } rt ? new FennenorUpdateRoadSources(rt) : null,
            ExitRequested = AppEvents.AppExitRequested.AsObservable(),
            CoreRepair = FennenorCoreRepairProbe.Production(),
        };
    }

    #region entry points

    /// <summary>
    /// Automatic background discovery: skips manifest AND network when the last
    /// silent pull is newer than 24 h; stamps <c>LastCheckAtUtc</c> before issuing.
    /// Nothing downloads without the user. Returns the offer for the caller's own
    /// bookkeeping, or null when the throttle skipped this cycle.
    /// </summary>
    public async Task<FennenorUpdateOffer?> SilentCheckIfDueAsync(CancellationToken ct = default)
    {
        var state = _deps.Store.Load();
        var now = _deps.NowUtc();
        // An unparseable or missing stamp counts as "never checked", so the check always runs. The
        // stamp is saved before the check and does not depend on its outcome, so a failing check
        // still waits out the full 24 h.
        if (TryParseTimestamp(state.LastCheckAtUtc, out var lastCheck)
            && now - lastCheck < TimeSpan.FromHours(SilentThrottleHours))
        {
            return null;
        }

        state.LastCheckAtUtc = now.ToString("o", CultureInfo.InvariantCulture);
        _deps.Store.Save(state);
        return await CheckOfferAsync(ct);
    }
    /// <summary>
    /// Classify silently (no user-facing UI): a newer build AGAINST THE INSTALLED
    /// VERSION → Available; a core-file deficit on the CURRENT build → the same
    /// Available (so one entry serves both); current cleanly → UpToDate; anything
    /// else → Failed. On success also persists lastSeen* /
    /// lastIssuedAt for anti-rollback. This never downloads, and the new-version
    /// marker it publishes is presentation only. Never throws (failures return Failed).
    /// </summary>
    public async Task<FennenorUpdateOffer> CheckOfferAsync(CancellationToken ct = default)
    {
        try
        {
            var state = _deps.Store.Load();
            var now = _deps.NowUtc();
            var (verdict, answered) = await FetchAndVerifyAsync(state, now, ct);
            if (verdict.Status != FennenorVerifyStatus.Ok || verdict.Payload?.Pc is null)
            {
                Logging.SaveLog($"{_tag}: check rejected ({verdict.RejectReason ?? "unknown"})");
                return new FennenorUpdateOffer(FennenorOfferStatus.Failed, null, null, FennenorFreshness.HardExpired);
            }

            var p = verdict.Payload;
            // Persist the trust-state advance only after a successful verification.
            state.LastSeenVersion = p.Version;
            state.LastIssuedAt = p.IssuedAt;
            state.LastCheckAtUtc = now.ToString("o", CultureInfo.InvariantCulture);
            _deps.Store.Save(state);

            // Compare against ACTUAL INSTALLED. On an unparseable installed string NEVER offer.
            if (!TryEncodeVersion(_deps.InstalledVersionName(), out var installedCode))
            {
                Logging.SaveLog($"{_tag}: installed version unparseable — refusing to offer (fail-closed)");
                return new FennenorUpdateOffer(FennenorOfferStatus.Failed, null, null, verdict.Freshness);
            }

            var pc = p.Pc;
            // Same build: offer a repair when core files drifted.
            if (pc.VersionCode == installedCode)
            {
                var repair = RepairFor();
                if (repair is not null)
                {
                    AppEvents.HasUpdateNotified.Publish(true);
                    return new FennenorUpdateOffer(FennenorOfferStatus.Available, pc.VersionName, pc, verdict.Freshness, repair);
                }
            }

            // An equal or older signed build never produces an offer. A downgrade in the manifest
            // is therefore only reported, never installed.
            if (pc.VersionCode <= installedCode)
            {
                // No newer build confirmed. Say UpToDate only when a road ANSWERED.
                if (!answered)
                {
                    Logging.SaveLog($"{_tag}: no newer build, but no trusted road confirmed it — could not check");
                    return new FennenorUpdateOffer(FennenorOfferStatus.Failed, null, null, verdict.Freshness);
                }
                // Same is the normal post-install state — NOT a failure.
                return new FennenorUpdateOffer(FennenorOfferStatus.UpToDate, pc.VersionName, pc, verdict.Freshness);
            }

            if (verdict.Freshness == FennenorFreshness.Stale)
            {
                Logging.SaveLog($"{_tag}: manifest STALE (soft-expired) but usable");
            }

            AppEvents.HasUpdateNotified.Publish(true);
            return new FennenorUpdateOffer(FennenorOfferStatus.Available, pc.VersionName, pc, verdict.Freshness);
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return new FennenorUpdateOffer(FennenorOfferStatus.Failed, null, null, FennenorFreshness.HardExpired);
        }
    }

    /// <summary>
    /// Returns the core-file deficit only when a repair handoff has not already
    /// been recorded for this verdict. Any failure suppresses the repair.
    /// </summary>
    private FennenorCoreFilesVerdict? RepairFor()
    {
        var probe = _deps.CoreRepair;
        if (probe is null)
        {
            return null;
        }
        try
        {
            var verdict = probe.Verdict();
            if (verdict.State != FennenorCoreFilesState.Mismatch)
            {
                return null;
            }
            // A deficit that was already handed off once is suppressed. This stops the same
            // mismatch from producing an offer on every check.
            var already = probe.Marks.AttemptedFor(verdict);
            Logging.SaveLog(
                $"{_tag}: {verdict.Describe()} — {(already ? "repair already handed off once: not again" : "repair")}");
            return already ? null : verdict;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return null;
        }
    }

    /// <summary>
    /// Record that a repair handoff is being issued for this exact deficit so the
    /// next check does not repeat it.
    /// </summary>
    private void MarkRepairHandedOff(FennenorUpdateOffer offer)
    {
        var repair = offer.RepairOf;
        if (repair is null || _deps.CoreRepair is null)
        {
            return;
        }
        _deps.CoreRepair.Marks.Save(repair);
        Logging.SaveLog($"{_tag}: core repair handed off — {repair.Describe()}");
    }

    /// <summary>
    /// Interactive check for the Update surface: classify → tell the user → on
    /// demand download the ZIP and hand its path to the launcher. <paramref name="checkOnly"/>
    /// classifies and reports without downloading. Never throws.
    /// </summary>
    public async Task<FennenorUpdateRunOutcome> CheckAsync(bool checkOnly, CancellationToken ct = default)
    {
        var offer = await CheckOfferAsync(ct);
        switch (offer.Status)
        {
            case FennenorOfferStatus.UpToDate:
                await _updateUI(false, ResUI.FennenorUpdateUpToDate);
                return FennenorUpdateRunOutcome.UpToDate;
            // When checkOnly is set, or the offer has no package block, the result is reported as
            // UpToDate so callers treat it as informational and do not wait on a download.
            case FennenorOfferStatus.Available when checkOnly || offer.Pc is null:
                await _updateUI(false, string.Format(ResUI.FennenorUpdateAvailable, offer.VersionName));
                return FennenorUpdateRunOutcome.UpToDate; // informational; nothing downloaded

            case FennenorOfferStatus.Available:
                await _updateUI(false, ResUI.FennenorUpdateDownloading);
                var ok = await DownloadAndHandoffAsync(offer.Pc, ct);
                // The repair mark is written only after a successful handoff that was not
                // cancelled. A failed or aborted download leaves the repair to be offered again on
                // the next check.
                if (ok && !ct.IsCancellationRequested)
                {
                    MarkRepairHandedOff(offer);
                }
                return ok ? FennenorUpdateRunOutcome.Downloaded : FennenorUpdateRunOutcome.DownloadFailed;

            default: // Failed
                await _updateUI(false, ResUI.FennenorUpdateCheckFailed);
                return FennenorUpdateRunOutcome.CheckFailed;
        }
    }

    #endregion entry points

    #region fetch + verify (the trust boundary)

    /// <summary>
    /// Fetch and verify the manifest: through the road sources when a road world
    /// is composed, otherwise through the configured manifest URLs.
    /// </summary>
    private async Task<(FennenorVerifyResult Verdict, bool MaySayUpToDate)> FetchAndVerifyAsync(
        FennenorUpdateState state, DateTimeOffset now, CancellationToken ct)
    {
        var sources = _deps.Sources;
        if (sources is not null)
        {
            FennenorVerifyResult? last = null;
            foreach (var url in _deps.ManifestUrls)
            {
                // The road source decides whether an Ok verdict may also be read as "up to date".
                // That answer is passed back as MaySayUpToDate.
                var decision = await sources.FetchManifestAsync(
                    url, body => VerifyManifest(body, state, now), ct);
                if (decision.Verdict.Status == FennenorVerifyStatus.Ok)
                {
                    return (decision.Verdict, decision.MaySayUpToDate);
                }
                last = decision.Verdict;
            }
            // Only an Ok verdict ends the loop early. Otherwise the last mirror's verdict is
            // returned, and it is always paired with false so no "up to date" claim is made.
            return (last ?? FennenorVerifyResult.Reject("no_mirror"), false);
        }

        // Without road sources, any verdict reached through the plain mirrors may be read as "up
        // to date".
        return (await FetchAndVerifyFromMirrorsAsync(state, now, ct), true);
    }

    /// <summary>
    /// One fetch per configured URL; a verdict that allows the next mirror
    /// advances, any other verdict is final.
    /// </summary>
    private async Task<FennenorVerifyResult> FetchAndVerifyFromMirrorsAsync(
        FennenorUpdateState state, DateTimeOffset now, CancellationToken ct)
    {
        FennenorVerifyResult? last = null;
        foreach (var url in _deps.ManifestUrls)
        {
            string? body;
            try { body = await _deps.FetchManifest(url, ct); }
            catch (Exception ex)
            {
                Logging.SaveLog(_tag, ex);
                body = null;
            }
            if (body.IsNullOrEmpty())
            {
                last = FennenorVerifyResult.NextMirror("fetch_failed");
                continue;
            }
            var verdict = VerifyManifest(body, state, now);
            // NextMirror verdicts, such as a fetch failure or a body that is not an envelope, move
            // on to the next URL. Any verdict from a valid signature is final, so a rejected but
            // signed manifest is not overridden by a later mirror.
            if (!verdict.CanTryNextMirror)
            {
                return verdict;
            }
            last = verdict;
        }
        // "no_mirror" is returned only when no URLs are configured.
        return last ?? FennenorVerifyResult.Reject("no_mirror");
    }

    private async Task<bool> DownloadAndHandoffAsync(FennenorPcBlock pc, CancellationToken ct)
    {
        // Size-sanity BEFORE any network: a bad signed size means never download.
        if (pc.Size <= 0 || pc.Size > ZipSizeSanityCap)
        {
            Logging.SaveLog($"{_tag}: signed size out of range ({pc.Size}) — refusing download");
            await _updateUI(false, ResUI.FennenorUpdateDownloadFailed);
            return false;
        }

        // Road world: the road sources download and verify; an app exit cancels.
        var roads = _deps.Sources;
        if (roads is not null)
        {
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var exit = _deps.ExitRequested;
            // Disposing the subscription before the linked source avoids cancelling a source that
            // was already disposed. CancelQuietly covers the case where the two race.
            using var exitWatch = exit?.Subscribe(_ => CancelQuietly(stop));
            var verified = await roads.DownloadAsync(
                pc.Urls ?? new List<string>(),
                pc.Size,
                (path, url) => MatchesSigned(path, pc, url),
                DownloadProgress,
                stop.Token);
            if (verified is null)
            {
                await _updateUI(false, ResUI.FennenorUpdateDownloadFailed);
                return false;
            }

            await _updateUI(false, ResUI.FennenorUpdateReady);
            // The second UI call carries the URL-encoded path of the verified package. It is the
            // launcher handoff, not a status message.
            await _updateUI(true, Utils.UrlEncode(verified));
            return true;
        }

        // No road world in composition: sequential single-downloader attempts.
        foreach (var url in pc.Urls ?? new List<string>())
        {
            if (url.IsNullOrEmpty())
            {
                continue;
            }

            // A fresh random file name per attempt keeps one mirror's partial file from being
            // mistaken for another's.
            var dest = Utils.GetTempPath(Utils.GetGuid(true) + ".zip");
            var okDl = false;
            try
            {
                okDl = await _deps.DownloadFile(url, dest, DownloadProgress, ct);
            }
            catch (Exception ex)
            {
                Logging.SaveLog(_tag, ex);
                okDl = false;
            }
            if (!okDl || !File.Exists(dest))
            {
                TryDelete(dest);
                if (ct.IsCancellationRequested)
                {
                    break;
                }
                continue; // this mirror failed — advance to the next signed URL
            }

            // Re-verify EVERY downloaded file against the signed size+sha256.
            if (!MatchesSigned(dest, pc, url))
            {
                TryDelete(dest);
                continue;
            }

            await _updateUI(false, ResUI.FennenorUpdateReady);
            await _updateUI(true, Utils.UrlEncode(dest));
            return true;
        }

        await _updateUI(false, ResUI.FennenorUpdateDownloadFailed);
        return false;
    }

    /// <summary>
    /// Cancel the exit link, ignoring a source that is already disposed.
    /// </summary>
    private static void CancelQuietly(CancellationTokenSource cts)
    {
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Envelope verification is delegated to <see cref="FennenorSignedEnvelope.Open"/>
    /// with the pinned keys; the payload then passes the kind, schema, replay,
    /// clock-rollback and freshness gates.
    /// </summary>
    public FennenorVerifyResult VerifyManifest(string envelopeJson, FennenorUpdateState state, DateTimeOffset nowUtc)
    {
        var env = FennenorSignedEnvelope.Open(envelopeJson, _deps.PinnedKeysHex);
        // NotEnvelope means the body was not a signed envelope at all, for example an error page.
        // It is treated as a mirror failure rather than a rejection.
        if (env.Status == FennenorEnvelopeStatus.NotEnvelope)
        {
            // Not an envelope: advance to the next source.
            return FennenorVerifyResult.NextMirror(env.Reason);
        }
        if (env.Status != FennenorEnvelopeStatus.Ok)
        {
            return FennenorVerifyResult.Reject(env.Reason);
        }

        // Deserialize from the VERIFIED raw payload bytes (not a re-serialization).
        FennenorUpdatePayload? p;
        try
        {
            // Parsing the exact bytes that were signed ensures the fields checked below are the
            // fields the signature covers.
            p = JsonSerializer.Deserialize<FennenorUpdatePayload>(env.RawPayload);
        }
        catch (Exception)
        {
            return FennenorVerifyResult.Reject("payload_parse");
        }
        if (p is null)
        {
            return FennenorVerifyResult.Reject("payload_null");
        }

        var pc = p.Pc;
        // Every field needed to download and verify the package must be present in the signed
        // payload before it can be accepted.
        if (!string.Equals(p.Kind, "pc", StringComparison.Ordinal)
            || pc is null
            || pc.VersionName.IsNullOrEmpty()
            || pc.VersionCode <= 0
            || !IsSha256Hex(pc.Sha256)
            || pc.Size <= 0
            || pc.Urls is null || pc.Urls.Count == 0)
        {
            return FennenorVerifyResult.Reject("kind_gate");
        }
        if (p.SchemaVersion != 1)
        {
            return FennenorVerifyResult.Reject("schema");
        }
        // Replay: an envelope older than the highest version this device has
        // already seen is rejected outright — rejecting never mutates the stored state.
        if (p.Version < state.LastSeenVersion)
        {
            return FennenorVerifyResult.Reject("replay");
        }
        // Clock-rollback: only a FUTURE-skewed lastIssuedAt blocks — it means this
        // device's clock has rolled back.
        if (TryParseTimestamp(state.LastIssuedAt, out var lastIssued) && nowUtc < lastIssued)
        {
            return FennenorVerifyResult.Reject("clock_rollback");
        }

        var freshness = ClassifyFreshness(p, nowUtc);
        if (freshness == FennenorFreshness.HardExpired)
        {
            return FennenorVerifyResult.Reject("hard_expired");
        }
        return FennenorVerifyResult.Accept(p, freshness);
    }

    /// <summary>Soft window / hard grace classification.</summary>
    private static FennenorFreshness ClassifyFreshness(FennenorUpdatePayload payload, DateTimeOffset now)
    {
        var hasSoft = TryParseTimestamp(payload.SoftExpiresAt, out var soft);
        var hasHard = TryParseTimestamp(payload.HardExpiresAt, out var hard);
        // When either expiry field is missing, the manifest is treated as Stale (usable with a log
        // entry), never as Fresh or HardExpired.
        if (!hasSoft || !hasHard)
        {
            return FennenorFreshness.Stale; // both fields are required
        }
        // Both bounds are inclusive: at exactly the soft expiry the manifest is still Fresh, and
        // at exactly the hard expiry it is still Stale.
        if (now <= soft)
        {
            return FennenorFreshness.Fresh;
        }
        return now <= hard ? FennenorFreshness.Stale : FennenorFreshness.HardExpired;
    }

    #endregion fetch + verify (the trust boundary)

    #region helpers

    /// <summary>
    /// Version encoding, guarded: components outside 0..999/0..9999
    /// are rejected outright (never clamped into a collision). Result is
    /// CHECKED <c>int</c> so a fixed-width verdict can never wrap silently.
    /// </summary>
    public static bool TryEncodeVersion(string? versionName, out int code)
    {
        code = 0;
        if (versionName.IsNullOrEmpty())
        {
            return false;
        }

        var parts = versionName!.Split('.');
        if (parts.Length is < 2 or > 4)
        {
            return false;
        }
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            || major is < 0 or > MaxMajorComponent)
        {
            return false;
        }
        if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor)
            || minor is < 0 or > MaxVersionComponent)
        {
            return false;
        }
        var patch = 0;
        if (parts.Length >= 3)
        {
            if (!int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out patch)
                || patch is < 0 or > MaxVersionComponent)
            {
                return false;
            }
        }

        // Four-component suffixes are dropped.
        var packed = (long)major * 1_000_000 + (long)minor * 1000 + patch;
        // Major values above 2147 push the packed value past int.MaxValue and are refused here,
        // even though the component check allows up to 9999.
        if (packed > int.MaxValue)
        {
            return false;
        }
        code = checked((int)packed);
        return true;
    }

    private static bool Sha256HexEquals(string filePath, string expectedHex)
    {
        if (expectedHex.IsNullOrEmpty())
        {
            return false;
        }
        using var fs = File.OpenRead(filePath);
        var actual = Convert.ToHexStringLower(SHA256.HashData(fs));
        // Both sides are lowercase ASCII hex, and the expected value is trimmed and lowercased, so
        // uppercase hex in the manifest still matches. The comparison is fixed-time, and byte
        // arrays of different lengths compare as unequal.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(actual),
            Encoding.ASCII.GetBytes(expectedHex.Trim().ToLowerInvariant()));
    }

    private static bool IsSha256Hex(string? s)
    {
        // Both upper- and lowercase hex are accepted here. Case is normalised when the hash is
        // compared.
        return s is { Length: 64 }
            && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');
    }

    /// <summary>
    /// Zip download verification, shared by the road chain and the single-mirror
    /// fallback: re-check size + SHA-256 against the signed package block for
    /// THIS url. A failure logs and makes the caller advance; the caller owns
    /// deletion of a rejected file.
    /// </summary>
    private static bool MatchesSigned(string dest, FennenorPcBlock pc, string url)
    {
        // Size is checked first because it is cheap, so a wrong-sized file never gets hashed.
        var len = new FileInfo(dest).Length;
        if (len != pc.Size)
        {
            Logging.SaveLog($"{_tag}: size mismatch for {url} — advancing mirror");
            return false;
        }
        if (!Sha256HexEquals(dest, pc.Sha256))
        {
            Logging.SaveLog($"{_tag}: sha256 mismatch for {url} — advancing mirror");
            return false;
        }
        return true;
    }

    private static bool TryParseTimestamp(string? s, out DateTimeOffset value)
    {
        value = default;
        // Timestamps without an offset are read as UTC, so stored and signed times compare on one
        // clock.
        return !s.IsNullOrEmpty()
            && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value);
    }

    internal static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
        }
    }

    #endregion helpers

    #region production I/O (bounded)

    /// <summary>
    /// Fetch the manifest through each resolved route in turn; the first body
    /// wins. Stops early once the caller cancels.
    /// </summary>
    private static async Task<string?> CappedFetchManifestAsync(string url, CancellationToken outerCt)
    {
        foreach (var route in await FennenorUpdateRoutes.ResolveAsync(outerCt))
        {
            var body = await CappedFetchOneRouteAsync(url, route, outerCt);
            if (body is not null)
            {
                return body;
            }
            // An empty result from one route moves to the next route unless the caller has
            // cancelled.
            if (outerCt.IsCancellationRequested)
            {
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Download the update zip through each resolved route in turn, deleting any
    /// partial file after a failed route. Stops early once the caller cancels.
    /// </summary>
    private static async Task<bool> ProdDownloadAsync(
        string url,
        string dest,
        IProgress<int>? progress,
        CancellationToken ct)
    {
        foreach (var route in await FennenorUpdateRoutes.ResolveAsync(ct))
        {
            if (await DownloadOneRouteAsync(url, dest, route, progress))
            {
                return true;
            }
            TryDelete(dest);
            if (ct.IsCancellationRequested)
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Fetch the signed payload through one resolved route, with a 15 s budget
    /// and a capped body.
    /// </summary>
    internal static async Task<string?> CappedFetchOneRouteAsync(string url, FennenorUpdateRoute route, CancellationToken outerCt)
    {
        try
        {
            using var client = FennenorRoadClient.UpdateRoute(route.Proxy);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(outerCt);
            // The 15 s budget covers headers and the whole body read.
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            using var resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (!resp.IsSuccessStatusCode)
            {
                Logging.SaveLog($"{_tag}: manifest via {route.Name}: HTTP {(int)resp.StatusCode}");
                return null;
            }
            await using var stream = await resp.Content.ReadAsStreamAsync(cts.Token);
            using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(chunk, cts.Token)) > 0)
            {
                // The cap is checked before writing, so the buffer never holds more than 1,000,000
                // bytes. Going over fails this route instead of truncating the body.
                if (buffer.Length + read > ResponseCapBytes)
                {
                    Logging.SaveLog($"{_tag}: manifest exceeded {ResponseCapBytes} byte cap — failed mirror");
                    return null;
                }
                buffer.Write(chunk, 0, read);
            }
            return Encoding.UTF8.GetString(buffer.ToArray());
        }
        catch (Exception ex)
        {
            // Log the failure HOP only (type name) — never the url details.
            Logging.SaveLog($"{_tag}: manifest via {route.Name} failed: {ex.GetType().Name}");
            return null;
        }
    }

    /// <summary>
    /// Download the zip through one route; succeeds only when a non-empty file
    /// exists afterwards. Caller owns deletion of any partial file.
    /// </summary>
    internal static async Task<bool> DownloadOneRouteAsync(
        string url,
        string dest,
        FennenorUpdateRoute route,
        IProgress<int>? progress)
    {
        try
        {
            // Route progress arrives as a double. It is clamped to 0–100 before it is reported as
            // an int.
            var hop = new Progress<double>(v => progress?.Report((int)Math.Clamp(v, 0d, 100d)));
            await FennenorRoadClient.UpdateRouteDownloadAsync(
                route.Proxy, url, dest, hop, DownloadBlockTimeoutSeconds);
            // An empty file counts as a failed route, even if the download call returned normally.
            return File.Exists(dest) && new FileInfo(dest).Length > 0;
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"{_tag}: zip via {route.Name} failed: {ex.GetType().Name}");
            return false;
        }
    }

    /// <summary>
    /// Pull a 0–100 percentage out of a progress text line, if one is present
    /// ("...N%..."). Lines without a percentage return -1.
    /// </summary>
    public static int TryParsePercent(string? msg)
    {
        if (msg.IsNullOrEmpty())
        {
            return -1;
        }

        var m = PercentRx.Match(msg!);
        if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
        {
            return -1;
        }

        // Values over 100 are clamped, so "150%" gives 100.
        return (int)Math.Clamp(v, 0, 100);
    }

    private static readonly Regex PercentRx = new(@"([0-9]+(?:\.[0-9]+)?)\s*%", RegexOptions.Compiled);

    /// <summary>Durable update-state store beside the client config (guiConfigs).</summary>
    private sealed class FileStateStore : IFennenorUpdateStateStore
    {
        private static string StatePath()
        {
            var dir = Path.Combine(Utils.StartupPath(), "guiConfigs");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return Path.Combine(dir, "fennenorUpdate.json");
        }

        public FennenorUpdateState Load()
        {
            try
            {
                var path = StatePath();
                if (!File.Exists(path))
                {
                    return new FennenorUpdateState();
                }
                // A missing, unreadable or "null" state file yields a default state. This resets
                // the replay and rollback floors.
                return JsonSerializer.Deserialize<FennenorUpdateState>(File.ReadAllText(path)) ?? new FennenorUpdateState();
            }
            catch (Exception ex)
            {
                Logging.SaveLog(_tag, ex);
                return new FennenorUpdateState();
            }
        }

        public void Save(FennenorUpdateState state)
        {
            try
            {
                // Temp-write + atomic replace: a crash mid-write can never leave a
                // torn fennenorUpdate.json behind.
                var path = StatePath();
                var tmp = path + "." + Utils.GetGuid(false) + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(state));
                // Writing to a uniquely named temp file and then moving it over the target means
                // readers see either the old file or the new one.
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception ex)
            {
                Logging.SaveLog(_tag, ex);
            }
        }
    }
    #endregion production I/O (bounded)
}
