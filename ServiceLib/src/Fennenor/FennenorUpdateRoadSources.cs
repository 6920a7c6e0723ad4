/*
 * Fetches a signed update note (pc.json) and downloads the update package, trying several kinds of
 * route in a fixed order. For the note, tunnel routes are tried one by one; if none passes, the
 * main road gets a head start and then every signed-or-public road races under one shared
 * deadline, with Decide choosing the newest verified payload. Decide stores the winning road's id
 * in _noteRoadId, and FileRoads puts that road first when ordering package roads, so calling
 * FetchManifestAsync before DownloadAsync affects which road downloads first. Package bytes stream
 * through ProgressStream into a fresh temp file while FileFloor cuts a road whose pace drops. Each
 * attempt is journaled as a NET entry, and journal failures are swallowed.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using ServiceLib.Fennenor.Journal;
using ServiceLib.Fennenor.Roads;
using ServiceLib.Common;

namespace ServiceLib.Fennenor;

public sealed class FennenorUpdateRoadSources
{
    /// <summary>
    /// Total budget for the note race: one CancellationTokenSource built from it is shared by every
    /// road attempt, so after 15 seconds all attempts still running are cancelled together.
    /// </summary>
    public static readonly TimeSpan NoteDeadline = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Body-silence limit for package attempts, passed as the second FennenorAttemptLimits value in
    /// DownloadViaRoadsAsync.
    /// </summary>
    public static readonly TimeSpan FileSilence = TimeSpan.FromSeconds(30);

    public static readonly TimeSpan FileFloorWindow = TimeSpan.FromSeconds(60);

    /// <summary>
    /// With FileFloorWindow, a package road must deliver at least 262,144 bytes in every 60-second
    /// window, or FileFloor cuts it.
    /// </summary>
    public const long FileFloorBytes = 262_144;

    /// <summary>
    /// Caps how many roads FileRoads returns for one queue, after the note road and main road have
    /// been put first.
    /// </summary>
    public const int MaxFileRoads = 6;

    private const string Tag = nameof(FennenorUpdateRoadSources);

    private const string TunnelRoad = "tunnel-legacy";

    /// <summary>
    /// Starting value for journal request ids; the first NET entry written by WriteNet carries
    /// 2,000,000,001.
    /// </summary>
    private const long ReqBase = 2_000_000_000L;

    /// <summary>
    /// Static, so the counter is shared by every instance and advanced with Interlocked.Increment.
    /// </summary>
    private static long s_req = ReqBase;

    private readonly FennenorRoadRuntime _roads;

    private readonly Func<CancellationToken, Task<IReadOnlyList<FennenorUpdateRoute>>> _routes;

    private readonly Func<FennenorJournal> _journal;

    private readonly Func<string> _newDest;

    /// <summary>
    /// Cleared at the start of each FetchManifestAsync and set only when Decide picks a passed
    /// candidate; while it is null, FileRoads puts no road ahead of the main road.
    /// </summary>
    private string? _noteRoadId;

    /// <summary>
    /// These init-only values default to the public constants and let code in the same assembly
    /// shorten or lengthen the timings per instance.
    /// </summary>
    internal TimeSpan NoteDeadlineValue { get; init; } = NoteDeadline;

    internal TimeSpan FileSilenceValue { get; init; } = FileSilence;

    internal TimeSpan FileFloorWindowValue { get; init; } = FileFloorWindow;

    internal long FileFloorBytesValue { get; init; } = FileFloorBytes;

    /// <summary>Head start the main road gets before the parallel queue starts.</summary>
    internal TimeSpan MainHeadStart { get; init; } = FennenorNoteLadderOptions.DefaultHostBudget;

    /// <summary>
    /// Only roads is required; null routes, journal or newDest fall back to route resolution, the
    /// current journal and a temp path.
    /// </summary>
    public FennenorUpdateRoadSources(
        FennenorRoadRuntime roads,
        Func<CancellationToken, Task<IReadOnlyList<FennenorUpdateRoute>>>? routes = null,
        Func<FennenorJournal>? journal = null,
        Func<string>? newDest = null)
    {
        _roads = roads ?? throw new ArgumentNullException(nameof(roads));
        _routes = routes ?? FennenorUpdateRoutes.ResolveAsync;
        _journal = journal ?? (() => FennenorJournal.Current);
        // Each call makes a new GUID-named .zip path, so every download attempt writes its own
        // file and FileMode.CreateNew does not collide.
        _newDest = newDest ?? (() => Utils.GetTempPath($"{Utils.GetGuid(true)}.zip"));
    }

    /// <summary>
    /// Fetches the note: the tunnel first, then every road at once within a deadline, the main road
    /// with a head start. The decision takes the newest version among what passed, never the first
    /// in the queue.
    /// </summary>
    public async Task<FennenorUpdateNoteVerdict> FetchManifestAsync(string url, Func<string, FennenorVerifyResult> verify, CancellationToken ct)
    {
        // Holds the latest failed verdict, so a total failure reports the last real reason instead
        // of the generic fetch_failed.
        FennenorVerifyResult? last = null;
        // Recomputed per query.
        _noteRoadId = null;

        // The tunnel is tried first in its own right; the roads follow on the signed path.
        var tunnels = await TunnelsAsync(ct).ConfigureAwait(false);
        // Tunnel routes run one after another; the first verified body returns at once with the
        // second argument true, the same flag Decide sets when an authoritative road backs the
        // result.
        foreach (var route in tunnels)
        {
            var started = Stopwatch.GetTimestamp();
            var fetch = await FennenorUpdateService.CappedFetchOneRouteAsync(url, route, ct).ConfigureAwait(false);
            // An empty body counts as fetch_failed without calling verify; a verify that throws
            // becomes verify_threw through SafeVerify.
            var outcome = fetch.IsNullOrEmpty() ? FennenorVerifyResult.NextMirror("fetch_failed") : SafeVerify(verify, fetch!);
            WriteTunnel(url, outcome.Status == FennenorVerifyStatus.Ok, fetch?.Length, started);
            if (outcome.Status == FennenorVerifyStatus.Ok)
            {
                return new FennenorUpdateNoteVerdict(outcome, true);
            }

            last = outcome;
        }

        var path = SignedPath(url);
        // A URL whose path is not under /m/ has no signed path, so no road is tried and the last
        // tunnel failure is returned.
        if (path is null)
        {
            return new FennenorUpdateNoteVerdict(last ?? FennenorVerifyResult.NextMirror("fetch_failed"), false);
        }

        // The book is read once here, so every racer and the IsMain checks use the same snapshot.
        var book = _roads.Books.Current.Book;
        var all = book.RoadsFor(FennenorRoadUse.SignedOrPublic);
        // The main road gets a short head start, then the rest go out at once, by tier.
        var main = all.FirstOrDefault(r => IsMain(book, r));
        using var deadline = new CancellationTokenSource(NoteDeadlineValue);
        var passed = new List<Candidate>();
        try
        {

        var pending = new List<Task<Candidate>>();
        if (main is not null)
        {
            // The main road goes alone first, so the others cannot finish in its shadow.
            var mainTask = NoteAttemptAsync(book, main, path, verify, ct, deadline.Token);
            // WhenAny does not throw when the delay is cancelled by the deadline. If main passes
            // within its head start, Decide sees only main, and because IsMain makes it
            // authoritative the verdict is backed.
            await Task.WhenAny(mainTask, Task.Delay(MainHeadStart, deadline.Token)).ConfigureAwait(false);
            // NoteAttemptAsync catches every exception and returns a miss candidate, so reading
            // Result on a completed task here does not throw.
            if (mainTask.IsCompleted && mainTask.Result.Verdict.Status == FennenorVerifyStatus.Ok)
            {
                return Decide(new[] { mainTask.Result }, last);
            }

            // A main road that did not finish in time stays in the race, and its later result
            // still counts.
            pending.Add(mainTask);
        }

        // The other roads are matched against main by reference and started in tier order. Because
        // NoteAttemptAsync yields first, they are all queued before any of them begins sending.
        pending.AddRange(all
            .Where(r => !ReferenceEquals(r, main))
            .OrderBy(r => r.Tier)
            .Select(r => NoteAttemptAsync(book, r, path, verify, ct, deadline.Token)));

        // Results are taken in completion order. Each failure overwrites last, so when nothing
        // passes the reason comes from the road that settled last.
        while (pending.Count > 0)
        {
            var done = await Task.WhenAny(pending).ConfigureAwait(false);
            pending.Remove(done);
            var candidate = await done.ConfigureAwait(false);
            if (candidate.Verdict.Status != FennenorVerifyStatus.Ok)
            {
                // Settled and failed: kept as the last verdict.
                last = candidate.Verdict;
                continue;
            }

            passed.Add(candidate);
            // The main road that passed ends the race.
            if (ReferenceEquals(candidate.Road, main))
            {
                break;
            }
        }

        return Decide(passed, last);
        }
        finally
        {
            // The decision is made; the other roads may still be holding a body open.
            deadline.Cancel();
        }
    }

    /// <summary>
    /// Example: a non-authoritative road passes with version 1.4 and main passes with 1.3. The 1.4
    /// verdict is chosen but is not backed, because no authoritative road passed with 1.4. OrderBy
    /// is stable, so full ties keep the order in which roads passed.
    /// </summary>
    private FennenorUpdateNoteVerdict Decide(IReadOnlyList<Candidate> passed, FennenorVerifyResult? last)
    {
        // Newest pc.json among those that passed: a road that lost the race may be holding a newer
        // release. Ties: an authoritative road, then the order they passed in.
        var newest = passed
            .OrderByDescending(c => c.Verdict.Payload.Version)
            .ThenByDescending(c => c.Verdict.Payload.Pc?.VersionCode ?? 0)
            .ThenByDescending(c => c.Authoritative)
            .FirstOrDefault();
        // An empty list means nothing passed: the verdict is the last failure, or fetch_failed,
        // and is not backed.
        if (newest is null)
        {
            return new FennenorUpdateNoteVerdict(last ?? FennenorVerifyResult.NextMirror("fetch_failed"), false);
        }

        // Remembered so FileRoads tries this road first for the package.
        _noteRoadId = newest.Road.Id;
        var newestPayload = newest.Verdict.Payload;
        // Backed when an authoritative road passed with the same release.
        var backed = passed.Any(c =>
            c.Authoritative &&
            c.Verdict.Payload.Version == newestPayload.Version &&
            c.Verdict.Payload.Pc?.VersionCode == newestPayload.Pc?.VersionCode);
        return new FennenorUpdateNoteVerdict(newest.Verdict, backed);
    }

    /// <summary>
    /// person is the caller's token and deadline is the race token; both go to SendAsync so either
    /// one ends the attempt.
    /// </summary>
    private async Task<Candidate> NoteAttemptAsync(
        FennenorRoadBook book,
        FennenorRoad road,
        string path,
        Func<string, FennenorVerifyResult> verify,
        CancellationToken person,
        CancellationToken deadline)
    {
        // Return to the caller before the road starts, so all roads are queued at once.
        await Task.Yield();
        var started = Stopwatch.GetTimestamp();
        // The same miss result is used for a non-200 status, an empty body and an exception.
        var miss = FennenorVerifyResult.NextMirror("fetch_failed");
        try
        {
            using var request = NewRequest(path);
            // No body sink is passed, so the response body is read afterwards as a string.
            using var attempt = await _roads.Transport.SendAsync(
                    book, road, FennenorRoadChannel.Api, request, person, deadline,
                    null, new FennenorAttemptLimits(FennenorRoadTiming.HeadersWithin, FennenorRoadTiming.BodySilence))
                .ConfigureAwait(false);
            var outcome = miss;
            // Only a 200 OK body is verified; any other status leaves the outcome as a miss.
            if (attempt.Response is { StatusCode: HttpStatusCode.OK } response)
            {
                // This read does not take the caller or deadline token; it is bounded only by the
                // transport's body-silence limit.
                var body = await response.Content.ReadAsStringAsync(CancellationToken.None).ConfigureAwait(false);
                outcome = body.IsNullOrEmpty() ? miss : SafeVerify(verify, body!);
            }

            WriteNet(book, road, attempt, path, outcome.Status == FennenorVerifyStatus.Ok, started);
            // The main road and a proven road are authoritative.
            var authoritative = IsMain(book, road) || FennenorRoadIdentity.IsProven(attempt.Trust);
            return new Candidate(outcome, road, authoritative);
        }
        catch (Exception e)
        {
            Logging.SaveLog($"{Tag}: pc.json via {road.Id} refused: {e.GetType().Name}");
            return new Candidate(miss, road, false);
        }
    }

    /// <summary>
    /// The package ladder. Each address first goes through the tunnel, then its signed path through
    /// the first queue of roads; then the addresses are fetched directly as mirrors, and finally the
    /// signed paths go through the second queue of roads.
    /// </summary>
    public async Task<string?> DownloadAsync(IReadOnlyList<string> urls, long size, Func<string, string, bool> matchesSigned, IProgress<int>? progress, CancellationToken ct)
    {
        // Collects each distinct signed path with the URL it came from, so the second queue can
        // retry them after the mirrors.
        var paths = new List<(string Path, string Url)>();
        foreach (var url in urls)
        {
            // Empty URLs are skipped, and after cancellation every remaining URL is skipped, which
            // leads to a null result.
            if (url.IsNullOrEmpty() || ct.IsCancellationRequested)
            {
                continue;
            }

            // Routes are resolved again for each URL, not once per download.
            var tunnels = await TunnelsAsync(ct).ConfigureAwait(false);
            foreach (var route in tunnels)
            {
                var tunnelDest = _newDest();
                var started = Stopwatch.GetTimestamp();
                // Success needs the route to report done, the file to exist and matchesSigned to
                // accept it for this URL.
                var tunnelOk = await FennenorUpdateService.DownloadOneRouteAsync(url, tunnelDest, route, progress)
                                   .ConfigureAwait(false)
                               && File.Exists(tunnelDest)
                               && matchesSigned(tunnelDest, url);
                WriteTunnel(url, tunnelOk, File.Exists(tunnelDest) ? new FileInfo(tunnelDest).Length : null, started);
                if (tunnelOk)
                {
                    return tunnelDest;
                }

                // Failed attempts delete their temp file, so only the returned path is left on
                // disk.
                FennenorUpdateService.TryDelete(tunnelDest);
            }

            var signed = SignedPath(url);
            // Two URLs sharing one signed path go through the first queue only once.
            if (signed is not null && !paths.Any(p => p.Path == signed))
            {
                paths.Add((signed, url));
                var verifiedPath = await DownloadViaRoadsAsync(signed, url, size, matchesSigned, progress, false, ct)
                    .ConfigureAwait(false);
                if (verifiedPath is not null)
                {
                    return verifiedPath;
                }
            }
        }

        // A route with the direct name and a null second value fetches each URL as a plain mirror.
        var direct = new FennenorUpdateRoute(FennenorUpdateRoutes.DirectName, null);
        foreach (var url in urls)
        {
            if (url.IsNullOrEmpty() || ct.IsCancellationRequested)
            {
                continue;
            }

            var dest = _newDest();
            var started = Stopwatch.GetTimestamp();
            var ok = await FennenorUpdateService.DownloadOneRouteAsync(url, dest, direct, progress)
                         .ConfigureAwait(false)
                     && File.Exists(dest)
                     && matchesSigned(dest, url);
            WriteMirror(url, ok, File.Exists(dest) ? new FileInfo(dest).Length : null, started);
            if (ok)
            {
                return dest;
            }

            FennenorUpdateService.TryDelete(dest);
        }

        // Last resort: the same signed paths go through the other roads (second queue), in the
        // order their URLs were listed.
        foreach (var (path, url) in paths)
        {
            var verifiedPath = await DownloadViaRoadsAsync(path, url, size, matchesSigned, progress, true, ct)
                .ConfigureAwait(false);
            if (verifiedPath is not null)
            {
                return verifiedPath;
            }
        }

        return null;
    }

    /// <summary>
    /// The first queue holds the non-Api roads and the main-host Api roads; the second holds Api
    /// roads on other hosts. Example: if the note came from an Api road on another host, that road
    /// leads the second queue, while main leads the first. Repeats from the three sequences are
    /// removed by Distinct before the cap.
    /// </summary>
    private List<FennenorRoad> FileRoads(FennenorRoadBook book, bool secondQueue)
    {
        // The note road first (it answered the manifest), then the main road, then the rest by tier.
        var all = book.RoadsFor(FennenorRoadUse.SignedOrPublic)
            .Where(r => IsSecondQueue(book, r) == secondQueue)
            .ToList();
        return all.Where(r => r.Id == _noteRoadId).Concat(all.Where(r => IsMain(book, r))).Concat(all.OrderBy(r => r.Tier))
            .Distinct()
            .Take(MaxFileRoads)
            .ToList();
    }

    private async Task<string?> DownloadViaRoadsAsync(
        string path,
        string url,
        long size,
        Func<string, string, bool> matchesSigned,
        IProgress<int>? progress,
        bool secondQueue,
        CancellationToken ct)
    {
        // Headers must arrive within the usual road limit, but the body is only held to
        // FileSilenceValue.
        var limits = new FennenorAttemptLimits(FennenorRoadTiming.HeadersWithin, FileSilenceValue);
        // A road may stream for minutes as long as bytes keep coming; the floor judges the pace.
        // Roads run one at a time, in order.
        foreach (var road in FileRoads(_roads.Books.Current.Book, secondQueue))
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            // The book is read again for each road and the road is looked up again by id, so a
            // road dropped from the book since the list was built is skipped.
            var book = _roads.Books.Current.Book;
            var current = book.Find(road.Id, FennenorRoadUse.SignedOrPublic);
            if (current is null)
            {
                continue;
            }

            var dest = _newDest();
            var ok = false;
            var started = Stopwatch.GetTimestamp();
            try
            {
                // Bulk bytes are progress on this road: silence cancels it, never a received byte,
                // and the floor cuts a road that has stopped moving whatever its odometer says.
                using var floor = new FileFloor(FileFloorWindowValue, FileFloorBytesValue);
                // CreateNew with FileShare.None fails if the path already exists and keeps other
                // writers out while bytes arrive.
                await using (var file = new FileStream(dest, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    using var request = NewRequest(path);
                    // Each write both counts bytes toward the floor and reports percentage
                    // progress.
                    var sink = new FennenorRoadBodySink(new ProgressStream(file, size, progress, floor.Add), size);
                    // The caller's token and the floor token both cancel the attempt; a floor cut
                    // shows up as an exception and is handled below.
                    using var attempt = await _roads.Transport.SendAsync(book, current, FennenorRoadChannel.Api, request, ct, floor.Token, sink, limits)
                        .ConfigureAwait(false);
                    ok = attempt.Response is { StatusCode: HttpStatusCode.OK } && attempt.Error is null;
                    // The journal records bytes actually written to the file, not a declared
                    // length.
                    WriteNet(book, current, attempt, path, ok, started, file.Length);
                }

                // Verification runs after the using block has closed the file, so all written
                // bytes are flushed and the handle released first.
                ok = ok && matchesSigned(dest, url);
            }
            catch (Exception e)
            {
                Logging.SaveLog($"{Tag}: zip via {road.Id} failed: {e.GetType().Name}");
                ok = false;
            }

            if (ok)
            {
                return dest;
            }

            FennenorUpdateService.TryDelete(dest);
        }

        return null;
    }

    private async Task<IReadOnlyList<FennenorUpdateRoute>> TunnelsAsync(CancellationToken ct)
    {
        // Only routes with the tunnel name are kept, and they are resolved again on every call.
        return (await _routes(ct).ConfigureAwait(false)).Where(r => r.Name == FennenorUpdateRoutes.TunnelName).ToList();
    }

    private static HttpRequestMessage NewRequest(string path)
    {
        // The request carries only a relative path; the road given to SendAsync decides where it
        // goes.
        var request = new HttpRequestMessage(HttpMethod.Get, new Uri(path, UriKind.Relative));
        request.Headers.UserAgent.TryParseAdd(FennenorBaked.ProductUserAgent);
        return request;
    }

    private static FennenorVerifyResult SafeVerify(Func<string, FennenorVerifyResult> verify, string body)
    {
        try
        {
            // A throwing verifier is turned into a next-mirror verdict, so it fails only this
            // route and not the whole race.
            return verify(body);
        }
        catch (Exception)
        {
            return FennenorVerifyResult.NextMirror("verify_threw");
        }
    }

    /// <summary>
    /// Main means an Api road whose host matches MainHost, ignoring case.
    /// </summary>
    private static bool IsMain(FennenorRoadBook book, FennenorRoad road) =>
        road.Kind == FennenorRoadKind.Api
        && string.Equals(road.Host, book.MainHost, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Non-Api roads are never in the second queue, so they are tried only in the first.
    /// </summary>
    private static bool IsSecondQueue(FennenorRoadBook book, FennenorRoad road) =>
        road.Kind == FennenorRoadKind.Api &&
        !string.Equals(road.Host, book.MainHost, StringComparison.OrdinalIgnoreCase);

    private static string? SignedPath(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.AbsolutePath is not { } path ||
            !path.StartsWith("/m/", StringComparison.Ordinal) || path.Length <= "/m/".Length)
        {
            return null;
        }

        return path;
    }

    /// <summary>Journals one road attempt.</summary>
    private void WriteNet(FennenorRoadBook book, FennenorRoad road, FennenorRoadAttempt attempt, string path, bool done, long started, long? bytesIn = null)
    {
        try
        {
            // The outcome class is worked out from the attempt's facts; the catch below drops any
            // failure so journaling never breaks a fetch.
            var outcome = FennenorAttemptClassifier.Classify(attempt.Facts());
            _journal().Write("NET", new (string, object?)[]
            {
                ("req", Interlocked.Increment(ref s_req)),
                ("att", 1),
                ("fn", FennenorRoadFn.Of(HttpMethod.Get.Method, path)),
                ("method", HttpMethod.Get.Method),
                // Only a safe, non-secret path is journaled.
                ("path", JournalPathOf(path)),
                ("road", road.Id),
                ("road_src", FennenorJournalRoads.Source(road.Origin)),
                ("road_scope", FennenorJournalRoads.Scope(road.Scope)),
                ("host", road.Host),
                ("ip", road.Ip is null ? null : $"{road.Ip}:{road.Port}"),
                ("via", FennenorRoadWorld.TunnelActive() ? "tunnel" : "direct"),
                ("proto", "h1"),
                ("outcome", attempt.OutcomeOf(outcome)),
                ("headers_sent", attempt.HeadersSent),
                ("decision", done ? "done" : "next_road"),
                ("strike", false),
                ("trust", FennenorRoadIdentity.WireName(attempt.JournalTrust)),
                ("trusted", attempt.TrustedAnswer),
                ("note_v", book.NoteVersion),
                ("bytes_in", bytesIn ?? attempt.Response?.Content.Headers.ContentLength),
                ("ms", (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds)
            });
        }
        catch (Exception)
        {
        }
    }

    private void WriteTunnel(string url, bool done, long? bytes, long started)
    {
        try
        {
            // An unparsable URL is journaled under the path "/".
            var path = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : "/";
            _journal().Write("NET", new (string, object?)[]
            {
                ("att", 1),
                ("fn", FennenorRoadFn.Of(HttpMethod.Get.Method, path)),
                ("method", HttpMethod.Get.Method),
                ("path", JournalPathOf(path)),
                ("road", TunnelRoad),
                ("via", "tunnel"),
                ("proto", "h1"),
                ("decision", done ? "done" : "next_road"),
                ("bytes_in", bytes),
                ("ms", (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds)
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns null for a path that the schema finds unsafe or that looks secret, so the journal
    /// field is written empty.
    /// </summary>
    private static string? JournalPathOf(string? path)
    {
        var journalPath = FennenorRoadFn.JournalPath(path);
        return FennenorJournalSchema.IsSafePath(journalPath) && !FennenorJournalSchema.LooksSecret(journalPath)
            ? journalPath
            : null;
    }

    private void WriteMirror(string url, bool done, long? bytes, long started)
    {
        try
        {
            // An unparsable URL writes no journal entry at all.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return;
            }

            // The port is added to the road name only when it differs from the road default port.
            var road = uri.Port == FennenorRoad.DefaultPort ? $"M:{uri.Host}" : $"M:{uri.Host}:{uri.Port}";
            _journal().Write("NET", new (string, object?)[]
            {
                ("att", 1),
                ("fn", FennenorRoadFn.Of(HttpMethod.Get.Method, uri.AbsolutePath)),
                ("method", HttpMethod.Get.Method),
                ("path", JournalPathOf(uri.AbsolutePath)),
                ("road", road),
                ("road_src", "signed"),
                ("road_scope", "note"),
                ("proto", "h1"),
                ("decision", done ? "done" : "next_road"),
                ("strike", false),
                ("trust", "-"),
                ("bytes_in", bytes),
                ("ms", (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds)
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Cancels a download whose bytes fall below the floor over the window, checked in four ticks
    /// per window.
    /// </summary>
    private sealed class FileFloor : IDisposable
    {
        /// <summary>
        /// Example with the default 60-second window: the timer fires every 15 seconds, and each
        /// tick compares the running total with the total four ticks earlier, which is 60 seconds
        /// ago.
        /// </summary>
        private const int Steps = 4;

        private readonly long _floor;

        private readonly Timer? _timer;

        private readonly CancellationTokenSource _cut = new();

        /// <summary>
        /// Five slots, one more than Steps, so the slot four ticks back is read before the current
        /// slot is written and is never the same slot.
        /// </summary>
        private readonly long[] _seen = new long[Steps + 1];

        private long _total;

        private int _ticks;

        public FileFloor(TimeSpan window, long floor)
        {
            _floor = floor;
            // With a zero window or zero floor there is no timer, and Token is never cancelled.
            if (window > TimeSpan.Zero && floor > 0)
            {
                var period = window / Steps;
                _timer = new Timer(_ => Tick(), null, period, period);
            }
        }

        /// <summary>Cancelled when the floor fails; the caller passes it along with the download's cancellation.</summary>
        public CancellationToken Token => _cut.Token;

        /// <summary>
        /// Interlocked because stream writes and timer ticks run on different threads.
        /// </summary>
        public void Add(int bytes) => Interlocked.Add(ref _total, bytes);

        private void Tick()
        {
            try
            {
                // Lock shared with Dispose, so _cut cannot be disposed while a tick is using it.
                lock (_seen)
                {
                    var total = Interlocked.Read(ref _total);
                    var tick = ++_ticks;
                    var slot = tick % _seen.Length;
                    // Until tick 4 the old slot still holds zero, so the first window counts every
                    // byte received since the start.
                    var oldest = _seen[(tick - Steps + _seen.Length) % _seen.Length];
                    _seen[slot] = total;
                    // Example: 200,000 bytes over the last 60 seconds is below 262,144, so the
                    // road is cut. The timer is stopped first, so the cancel happens only once.
                    if (tick >= Steps && total - oldest < _floor)
                    {
                        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
                        _cut.Cancel();
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            _timer?.Dispose();
            lock (_seen)
            {
                _cut.Dispose();
            }
        }
    }

    /// <summary>
    /// A write-only wrapper that passes bytes to the file, feeds the count to the floor and reports
    /// percentage progress.
    /// </summary>
    private sealed class ProgressStream : Stream
    {
        private readonly Stream _inner;

        private readonly long _total;

        private readonly IProgress<int>? _progress;

        private readonly Action<int> _written;

        private int _last;

        public ProgressStream(Stream inner, long size, IProgress<int>? progress, Action<int> written)
        {
            _inner = inner;
            _total = size;
            _progress = progress;
            _written = written;
            _last = -1;
        }

        public override bool CanRead => false;

        public override bool CanSeek => _inner.CanSeek;

        public override bool CanWrite => true;

        public override long Length => _inner.Length;

        public override long Position
        {
            get => _inner.Position;
            set => _inner.Position = value;
        }

        public override void Flush() => _inner.Flush();

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);

        public override void SetLength(long value) => _inner.SetLength(value);

        public override void Write(byte[] buffer, int offset, int count)
        {
            _inner.Write(buffer, offset, count);
            _written(count);
            Report();
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await _inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
            _written(buffer.Length);
            Report();
        }

        private void Report()
        {
            if (_progress is null)
            {
                return;
            }

            // Example: size 4,000,000 with the position at 1,000,000 reports 25. A size of zero or
            // less always reports 0.
            var percent = _total <= 0 ? 0 : (int)Math.Clamp(_inner.Position * 100 / _total, 0, 100);
            // _last starts at -1, so the first write always reports, and after that only changes
            // in the percentage are reported.
            if (percent != _last)
            {
                _last = percent;
                _progress.Report(percent);
            }
        }
    }

    /// <summary>A race entrant: its verdict, its road, and whether that road is authoritative.</summary>
    private sealed record Candidate(FennenorVerifyResult Verdict, FennenorRoad Road, bool Authoritative);
}
