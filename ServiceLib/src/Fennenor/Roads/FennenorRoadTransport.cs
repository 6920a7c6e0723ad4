using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using ServiceLib.Fennenor.Freshness;

namespace ServiceLib.Fennenor.Roads;

/// <summary>
/// <b>The road between this box and road nodes</b>: build, connect, verify, send — and nothing
/// else of the remote program's business.
///
/// <para>One instance serves <b>all</b> roads: one handler per road and channel, each with its own
/// verifier bound to the road's identity kind and to its own trust tracker, so one road's refusal
/// never marks or spares another. A road with an IP is dialed on that IP, never through a DNS
/// request, and every request goes out as HTTP/1.1.</para>
///
/// <para>Disposal: the network-change handler, when registered, is removed once and every handler
/// is retired; a later send throws on the disposed transport.</para>
/// </summary>
public sealed class FennenorRoadTransport : IDisposable
{
    /// <summary>The manifest path — the one path the note channel may carry.</summary>
    public const string ManifestPath = "/m/manifest.json";

    private readonly FennenorRoadTransportOptions _options;
    private readonly object _gate = new();
    private Generation? _generation;
    private bool _disposed;

    public FennenorRoadTransport(FennenorRoadTransportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        if (options.ResetOnNetworkChange)
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
    }

    /// <summary>
    /// Sends <paramref name="request"/> along <paramref name="road"/> through the named channel:
    /// the request's scheme and authority are replaced by the road's name (or IP) and port, the
    /// connection is pinned to the road's IP, the chain is verified under the road's kind, and the
    /// request's own headers ride unchanged. <paramref name="person"/> is the person's cancellation;
    /// <paramref name="deadline"/> is the attempt's outer deadline. Failures of the send itself come
    /// back in the attempt.
    /// </summary>
    public async Task<FennenorRoadAttempt> SendAsync(
        FennenorRoadBook book, FennenorRoad road, FennenorRoadChannel channel, HttpRequestMessage request,
        CancellationToken person = default, CancellationToken deadline = default,
        FennenorRoadBodySink? sink = null, FennenorAttemptLimits? limits = null)
    {
        ArgumentNullException.ThrowIfNull(book);
        ArgumentNullException.ThrowIfNull(road);
        ArgumentNullException.ThrowIfNull(request);

        var pathAndQuery = PathAndQueryOf(request.RequestUri);
        var path = PathOf(pathAndQuery);
        var isPublic = IsPublicRequest(request, path);
        // Public requests on a channel other than money may use a note-only road; any other
        // request needs a road listed for all uses.
        var bookRoad = book.Find(road.Id, isPublic && channel != FennenorRoadChannel.Money
            ? FennenorRoadUse.SignedOrPublic : FennenorRoadUse.All);
        // The second lookup only picks the message: the road exists but is limited to public
        // traffic, or it is missing from the book.
        if (bookRoad is null)
            throw book.Find(road.Id, FennenorRoadUse.SignedOrPublic) is not null
                ? new InvalidOperationException(
                    $"road {road.Id} is note-only: it carries only GET /api/web/ping and GET /m/* without credentials")
                : new ArgumentException($"road {road.Id} is not in the book", nameof(road));
        if (channel == FennenorRoadChannel.Note &&
            (!isPublic || request.Method != HttpMethod.Get || path != ManifestPath))
            throw new InvalidOperationException(
                $"the note channel carries only GET {ManifestPath} without credentials");
        if (channel == FennenorRoadChannel.Money && request.Headers.ExpectContinue == true)
            throw new InvalidOperationException("a money request never carries «Expect: 100-continue»");

        // The request's own authority is replaced by the road's before it can be sent.
        var authority = $"{bookRoad.Host ?? bookRoad.Ip}:{bookRoad.Port}";
        // A Host header other than the road's authority would send a name different from the one
        // used for SNI and the certificate check; one that matches is removed below.
        var hostHeader = request.Headers.Host;
        if (hostHeader is not null && !string.Equals(hostHeader, authority, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "a Host header must not replace the road's name (SNI, name check)");
        request.Headers.Host = null;
        // Only the path and query survive from the caller's URI; scheme and authority always come
        // from the road.
        request.RequestUri = new Uri($"https://{authority}{pathAndQuery}");
        request.Version = HttpVersion.Version11;
        // Exact HTTP/1.1 keeps the handler from upgrading or downgrading, so connections are never
        // shared across requests the way HTTP/2 streams are.
        request.VersionPolicy = HttpVersionPolicy.RequestVersionExact;

        // The wrapper records whether the body began to go out.
        FennenorSentMarkContent? mark = null; // null: the request counts as sent.
        if (request.Content is not null)
        {
            // An already wrapped content is unwrapped first, so a retried request never stacks
            // wrappers or inherits an earlier Started flag.
            var inner = request.Content is FennenorSentMarkContent prior ? prior.Inner : request.Content;
            mark = new FennenorSentMarkContent(inner);
        }
        else if (request.Method != HttpMethod.Get && request.Method != HttpMethod.Head)
            mark = new FennenorSentMarkContent(new ByteArrayContent([])); // a write without a body
        if (mark is not null)
            request.Content = mark;

        var lane = Acquire(book, bookRoad, channel);
        // The refusal count is taken before sending, so only refusals that happen during this
        // attempt are attributed to it.
        var refusalsBefore = lane.Trust.Refusals;
        using var attemptLimit = new CancellationTokenSource();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(person, deadline, attemptLimit.Token);
        if (limits is not null)
            attemptLimit.CancelAfter(limits.HeadersWithin);
        // The headers limit is replaced before each body read, so the body limit measures silence
        // between reads rather than total time.
        Action? beforeRead = limits is null
            ? null
            : () => attemptLimit.CancelAfter(limits.BodySilence);
        HttpResponseMessage? response = null;
        int? headerStatus = null;
        long? msToHeaders = null;
        var attemptStart = Stopwatch.GetTimestamp();
        var sent = new StrongBox<FennenorSentMarkContent?>(mark);
        try
        {
            // The money channel never goes through the lane's shared invoker: each race dial
            // builds its own handler, so a losing connection is closed without ever carrying the
            // request.
            response = channel == FennenorRoadChannel.Money
                ? await MoneyRaceAsync(lane, request, sent, linked.Token).ConfigureAwait(false)
                : await lane.Invoker.SendAsync(request, linked.Token).ConfigureAwait(false);
            headerStatus = (int)response.StatusCode;
            // checked turns an overflow of the elapsed milliseconds into an error instead of a
            // wrapped value.
            msToHeaders = checked((long)Stopwatch.GetElapsedTime(attemptStart).TotalMilliseconds);
            await ReadBody(response, channel, path, sink, beforeRead, linked.Token).ConfigureAwait(false);
            return new FennenorRoadAttempt(
                new FennenorRoadAttemptOrigin(bookRoad, channel), response, headerStatus, null,
                sent.Value?.Started ?? true, false, false, lane.Trust.Class)
            { MsToHeaders = msToHeaders };
        }
        catch (Exception error)
        {
            // Every failure, including a body that is too large, is returned as an attempt; only
            // the argument and channel checks above throw to the caller.
            response?.Dispose();
            (var outcome, var trust) = lane.Trust.RefusalOf(error, refusalsBefore);
            // User cancel wins over the deadline, which wins over the attempt's own limits.
            var userCancel = person.IsCancellationRequested;
            return new FennenorRoadAttempt(
                new FennenorRoadAttemptOrigin(bookRoad, channel), null, headerStatus, error,
                sent.Value?.Started ?? true, userCancel, !userCancel && deadline.IsCancellationRequested,
                lane.Trust.Class, outcome, trust) { MsToHeaders = msToHeaders };
        }
        finally
        {
            // Release runs on every path, so a retired handler is disposed when its last attempt
            // leaves.
            Release(lane);
        }
    }

    /// <summary>The trust class learned on the road's API channel in the current generation.</summary>
    public FennenorRoadTrust TrustOf(FennenorRoadBook book, FennenorRoad road)
    {
        // A transport that has moved to another book reports None for the old book's roads instead
        // of trust learned under a different book.
        lock (_gate)
            return _generation is not null && ReferenceEquals(_generation.Book, book) &&
                   _generation.Slots.TryGetValue(road.Id, out var slot)
                ? slot.ApiTrust.Class
                : FennenorRoadTrust.None;
    }

    /// <summary>
    /// Retires every handler and resets the learned classes: the network has moved. Handlers are
    /// rebuilt lazily on the next Acquire; attempts in flight finish on the handlers they began with.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
            if (_generation is { } current)
            {
                Retire(current);
                // The new generation keeps the book and strictness but starts with no slots, so
                // trust classes are learned again from scratch.
                _generation = new Generation(current.Book, current.Strict);
            }
    }

    public void Dispose()
    {
        // The handler is removed before the lock is taken, so a network change that comes during
        // disposal still finds a live generation or none.
        if (_options.ResetOnNetworkChange) NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        lock (_gate)
        {
            _disposed = true;
            if (_generation is not null) Retire(_generation);
            _generation = null;
        }
    }

    internal void OnNetworkAddressChanged(object? sender, EventArgs e) => Reset();

    /// <summary>
    /// For tests only: the verifier a road's handler uses, with its verdict, refusal outcome and
    /// attribution unchanged. Production code verifies only through SendAsync.
    /// </summary>
    internal RemoteCertificateValidationCallback CallbackFor(
        FennenorRoadBook book, FennenorRoad road, FennenorRoadChannel channel)
    {
        var named = book.Find(road.Id, FennenorRoadUse.SignedOrPublic)
            ?? throw new ArgumentException($"road {road.Id} is not in the book", nameof(road));
        var lane = Acquire(book, named, channel);
        Release(lane);
        return lane.Callback;
    }

    /// <summary>The request's own path: an absolute URI contributes path and query, a bare string is taken as written.</summary>
    private static string PathAndQueryOf(Uri? uri)
    {
        var text = uri is null ? "/" : uri.IsAbsoluteUri ? uri.PathAndQuery : uri.OriginalString;
        // A path starting with // would be read as a network-path reference with its own authority
        // once placed after the road's authority.
        if (!text.StartsWith('/') || text.StartsWith("//", StringComparison.Ordinal))
            throw new ArgumentException("the request needs a path starting with '/'");
        return text;
    }

    /// <summary>The path without the query.</summary>
    private static string PathOf(string pathAndQuery)
    {
        // A bare URI string may still carry a fragment, so the path is cut at whichever of ? or #
        // comes first.
        var cut = pathAndQuery.IndexOfAny(['?', '#']);
        return cut < 0 ? pathAndQuery : pathAndQuery[..cut];
    }

    /// <summary>
    /// A public request: GET or HEAD, no content, only the allowed headers, and the ping path or a
    /// path under /m/ without traversal.
    /// </summary>
    internal static bool IsPublicRequest(HttpRequestMessage request, string path)
    {
        if ((request.Method != HttpMethod.Get && request.Method != HttpMethod.Head) ||
            request.Content is not null)
            return false;
        if (request.Headers.Any(h => !PublicHeaders.Contains(h.Key))) return false;
        // Traversal forms are refused as text, including a percent-encoded dot, so a path that
        // could normalise outside /m/ is never counted as public.
        if (path.Contains("..", StringComparison.Ordinal) || path.Contains("//", StringComparison.Ordinal) ||
            path.Contains('\\') || path.Contains("%2e", StringComparison.OrdinalIgnoreCase) ||
            path.Contains("/./", StringComparison.Ordinal))
            return false;
        // A bare /m/ with nothing after it is not public.
        return path == "/api/web/ping" || (path.StartsWith("/m/", StringComparison.Ordinal) && path.Length > "/m/".Length);
    }

    /// <summary>Reads the body under its size limit — into memory, or into the sink's destination — and replaces the response content with the buffered bytes (empty for a sink), keeping its headers.</summary>
    private static async Task ReadBody(
        HttpResponseMessage response, FennenorRoadChannel channel, string path, FennenorRoadBodySink? sink,
        Action? beforeRead, CancellationToken ct)
    {
        var limit = sink?.MaxBytes ?? FennenorRoadLimits.ForBuffered(channel, path);
        // A declared length over the limit is refused before any byte is read; the running total
        // below still guards against undeclared or understated lengths.
        if (response.Content.Headers.ContentLength is { } declared && declared > limit)
            throw new FennenorRoadBodyTooLargeException(limit);
        var headers = response.Content.Headers.ToList();
        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        Stream target = sink?.Destination ?? new MemoryStream();
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while (true)
        {
            beforeRead?.Invoke();
            read = await source.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (read <= 0) break;
            total += read;
            // The limit is checked before the write, so no more than limit bytes ever reach the
            // sink.
            if (total > limit) throw new FennenorRoadBodyTooLargeException(limit);
            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        }
        var replacement = new ByteArrayContent(sink is null ? ((MemoryStream)target).ToArray() : []);
        // For a sink the replacement body is empty, so the original Content-Length is dropped to
        // keep it from claiming bytes the content no longer holds.
        foreach (var header in headers.Where(h =>
            sink is null || !h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)))
            replacement.Headers.TryAddWithoutValidation(header.Key, header.Value);
        response.Content.Dispose();
        response.Content = replacement;
    }

    /// <summary>
    /// Races the money request across dials started one
    /// <see cref="FennenorRoadTransportOptions.MoneyDialStep"/> apart, as many as fit in the connect
    /// timeout. One press decides: the first dial whose connection takes it carries the request,
    /// every other connection is closed unwritten.
    /// </summary>
    private async Task<HttpResponseMessage> MoneyRaceAsync(
        Lane lane, HttpRequestMessage request, StrongBox<FennenorSentMarkContent?> sent, CancellationToken ct)
    {
        var press = new MoneyPress();
        var step = _options.MoneyDialStep;
        // For example, with a 10 s connect timeout and a 3 s step, Ceiling(10/3) gives at most 4
        // dials.
        var most = step > TimeSpan.Zero
            ? Math.Max(1, (int)Math.Ceiling(_options.ConnectTimeout / step))
            : 1; // a zero step never grows the race
        var dials = new List<MoneyDial> { StartMoneyDial(1, request, sent.Value) };
        var first = dials[0];
        int winner;
        try
        {
            // New dials start on the clock while the first is still pending; a first dial that
            // ends ends the race without one needless dial.
            using var ticks = new CancellationTokenSource();
            // The loop ends when a dial takes the press, or when the first dial's send ends, even
            // though that send has failed without a connection.
            while (press.IsOpen && !first.Send.IsCompleted)
            {
                // Once the race holds most dials, the tick waits forever and only the first send
                // or the press can wake the loop.
                var tick = Task.Delay(dials.Count < most ? step : Timeout.InfiniteTimeSpan, ticks.Token);
                await Task.WhenAny(first.Send, press.Taken, tick).ConfigureAwait(false);
                if (tick.IsCompletedSuccessfully && press.IsOpen &&
                    !first.Send.IsCompleted && !ct.IsCancellationRequested)
                {
                    // Each dial gets a fresh wrapper over the same inner content, so the wrapper
                    // handed back through sent is the one whose connection actually wrote the
                    // body.
                    var mark = sent.Value is { } prior ? new FennenorSentMarkContent(prior.Inner) : null;
                    dials.Add(StartMoneyDial(dials.Count + 1, CopyOf(request, mark), mark));
                }
            }
            ticks.Cancel();
            // This hook runs before the press closes, so a dial's connection can still take it
            // during the hook.
            await (_options.MoneyBeforeCloseForTests?.Invoke() ?? Task.CompletedTask).ConfigureAwait(false);
        }
        finally
        {
            // Closing in finally keeps a dial whose connection is given over after the loop, or
            // after an exception, from taking the press once the winner has been chosen.
            winner = press.Close();
        }
        _options.MoneyRaceDecidedForTests?.Invoke(winner);
        // Close returns zero when no dial took the press; the first dial's send is then awaited,
        // and it fails in PressFilter because the press is already closed.
        var taken = winner > 0 ? dials[winner - 1] : first;
        sent.Value = taken.Mark;
        var response = await taken.Send.ConfigureAwait(false);
        // The response points back to the caller's request rather than the dial's copy, so the
        // attempt reports one origin.
        response.RequestMessage = request; // one logical attempt, one origin
        return response;

        // A dial on its own handler: verified through the press, filtered by it, and closed once its send ends.
        MoneyDial StartMoneyDial(int dial, HttpRequestMessage dialed, FennenorSentMarkContent? dialMark)
        {
            var handler = FennenorRoadClient.RoadHandler(_options.ConnectTimeout, false,
                (sender, certificate, chain, errors) => press.Validate(lane, sender, certificate, chain, errors),
                lane.Connect,
                (context, _) => PressFilter(press, dial, context));
            _options.MoneyDialForTests?.Invoke(dial, handler);
            var invoker = FennenorRoadClient.RoadInvoker(handler);
            var send = invoker.SendAsync(dialed, ct);
            // The continuation observes the send's exception so it is never left unobserved, and
            // disposes the dial's invoker whether the dial won or lost.
            send.ContinueWith(t =>
            {
                _ = t.Exception;
                invoker.Dispose();
                _options.MoneyDialEndedForTests?.Invoke(dial);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return new MoneyDial(send, dialMark);
        }
    }

    /// <summary>Asks while the press is open and takes it as the connection is given over; a losing connection fails here and is never written.</summary>
    private async ValueTask<Stream> PressFilter(
        MoneyPress press, int dial, SocketsHttpPlaintextStreamFilterContext context)
    {
        if (_options.MoneyBeforePressForTests is { } beforePress)
            await beforePress(dial).ConfigureAwait(false);
        // The stream filter runs after the TLS handshake and before the first write, so a losing
        // dial fails before any request byte leaves.
        if (!press.TryTake(dial))
            throw new IOException("money: another connection carries this attempt, or the attempt is over");
        if (_options.MoneyAfterPressForTests is { } afterPress)
            await afterPress(dial).ConfigureAwait(false);
        return context.PlaintextStream;
    }

    /// <summary>A dial's copy: same method, address, version and headers, over the dial's own content wrapper.</summary>
    private static HttpRequestMessage CopyOf(HttpRequestMessage request, FennenorSentMarkContent? mark)
    {
        var clone = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Version = request.Version, VersionPolicy = request.VersionPolicy, Content = mark
        };
        foreach (var header in request.Headers) clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        return clone;
    }

    /// <summary>The lane's lazily built handler under the current generation; a new book or a change of strictness starts a new generation. Counts the lane busy until Release.</summary>
    private Lane Acquire(FennenorRoadBook book, FennenorRoad road, FennenorRoadChannel channel)
    {
        // Strictness is read outside the lock; a change starts a new generation so that handlers
        // never judge under old rules.
        var strict = _options.StrictAlways || _options.NameTrustStrict();
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_generation is null || !ReferenceEquals(_generation.Book, book) || _generation.Strict != strict)
            {
                // Busy handlers of the old generation stay open for their callers; only their
                // later Release disposes them.
                if (_generation is not null) Retire(_generation);
                _generation = new Generation(book, strict);
            }
            if (!_generation.Slots.TryGetValue(road.Id, out var slot))
                _generation.Slots[road.Id] = slot = new Slot(road);
            // The ref lets the lane be built lazily and stored back into the slot's array in one
            // step.
            ref var lane = ref slot.Lanes[(int)channel];
            lane ??= NewLane(_generation, slot, channel);
            lane.InFlight++;
            return lane;
        }
    }

    /// <summary>The attempt is over: an invoker retired earlier closes once its last caller is out.</summary>
    private void Release(Lane lane)
    {
        lock (_gate)
            if (--lane.InFlight == 0 && lane.Retired) lane.Invoker.Dispose();
    }

    /// <summary>Closes the whole of an outgoing generation — idle handlers at once, busy ones when their last caller leaves.</summary>
    private static void Retire(Generation generation)
    {
        foreach (var lane in generation.Slots.Values.SelectMany(s => s.Lanes).OfType<Lane>())
        {
            lane.Retired = true;
            if (lane.InFlight == 0) lane.Invoker.Dispose();
        }
    }

    /// <summary>One of a road's channel handlers, dialing the road's own IP when it has one.</summary>
    private Lane NewLane(Generation generation, Slot slot, FennenorRoadChannel channel)
    {
        var road = slot.Road;
        var book = generation.Book;
        var strict = generation.Strict;
        // The note channel keeps its own tracker, so note-only verdicts never change the API class
        // that TrustOf reports.
        var tracker = channel == FennenorRoadChannel.Note ? slot.NoteTrust : slot.ApiTrust;
        var verify = Verify(book, road, channel, strict, tracker);
        // A road with an IP is dialed on that IP; without one, only the test resolver gives an
        // endpoint, and otherwise the handler resolves the host itself.
        var endpoint = road.Ip is { } ip
            ? new IPEndPoint(IPAddress.Parse(ip), road.Port)
            : _options.ResolveNameForTests?.Invoke(road.Host);
        Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>>? connect = endpoint is null
            ? null
            : (_, ct) => DialPinned(endpoint, ct);
        // The unrecorded validator: the same identity rules over a tracker of its own, so its
        // verdicts never mark the road.
        var unrecorded = Verify(book, road, channel, strict, new TrustTracker());
        return new Lane(
            FennenorRoadClient.RoadInvoker(FennenorRoadClient.RoadHandler(
                _options.ConnectTimeout, channel != FennenorRoadChannel.Money, verify, connect)),
            verify, tracker)
        { Connect = connect, Unrecorded = unrecorded };
    }

    /// <summary>The TCP connection to the road's own endpoint.</summary>
    private async ValueTask<Stream> DialPinned(IPEndPoint endpoint, CancellationToken cancellationToken)
    {
        if (_options.DialGateForTests is { } gate) await gate(endpoint, cancellationToken).ConfigureAwait(false);
        var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A lane's validation callback, bound to one generation's book and strictness and to one
    /// tracker, so an older generation's caller never verifies against a newer book.
    /// </summary>
    private RemoteCertificateValidationCallback Verify(
        FennenorRoadBook book, FennenorRoad road, FennenorRoadChannel channel, bool strict, TrustTracker tracker) =>
        (_, certificate, chain, errors) => Validate(book, road, channel, strict, tracker, certificate, chain, errors);

    private bool Validate(
        FennenorRoadBook book, FennenorRoad road, FennenorRoadChannel channel, bool strict,
        TrustTracker trust, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        // DateTime.Now is the validity clock for the certificate facts.
        var facts = FennenorRoadIdentity.FactsOf(certificate, chain, errors, DateTime.Now, _options.ChainRootsForTests);
        var rules = new FennenorIdentityRules(_options.PinnedRoots, book.NameRoots, strict);
        // The note channel is judged as note-only.
        var verdict = FennenorRoadIdentity.Decide(road.Kind, road.Pins, facts, rules,
            noteLadder: channel == FennenorRoadChannel.Note);
        if (!verdict.Accepted)
        {
            trust.Refuse(verdict.Refusal!, verdict.Trust);
            // Refusals are recorded before returning false, which lets RefusalOf pair the later
            // AuthenticationException with this verdict.
            return false; // the handshake fails and SendAsync reports the refusal
        }
        // A name-only judgement of a public road other than the main name counts as NameOnly.
        trust.Accept(NameOnlyUnlessPinnedOrMain(book, road, verdict.Trust));
        // A chain to a system root on a road of any kind but I is reported, off the handshake.
        if (verdict.Trust == FennenorRoadTrust.SysRoot && road.Kind != FennenorRoadKind.I &&
            _options.OnForeignRoot is { } report)
        {
            var seen = new FennenorForeignRootSeen(facts.TopIssuer ?? "", road.Kind);
            // The report runs off the handshake thread, so a slow recorder never delays the
            // connection.
            _ = Task.Run(() =>
            {
                try { report(seen); } catch { } // a broken recorder never fails the verification
            });
        }
        return true;
    }

    /// <summary>
    /// The name floor: an LE or note-root verdict counts in full only for the main name or a road
    /// that is not of the public kind; any other public road with such a verdict is NameOnly.
    /// </summary>
    internal static FennenorRoadTrust NameOnlyUnlessPinnedOrMain(
        FennenorRoadBook book, FennenorRoad road, FennenorRoadTrust verdict) =>
        road.Kind == FennenorRoadKind.Public &&
        !string.Equals(road.Host, book.MainHost, StringComparison.OrdinalIgnoreCase) &&
        verdict is FennenorRoadTrust.LeRoot or FennenorRoadTrust.NoteRoot
            ? FennenorRoadTrust.NameOnly
            : verdict;

    /// <summary>The only request headers a public request may carry.</summary>
    private static readonly HashSet<string> PublicHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Accept", "Accept-Language", "User-Agent", "If-None-Match", "If-Modified-Since",
        "Cache-Control", "Pragma"
    };

    /// <summary>One dial of the money race: its send and the content wrapper its connection writes.</summary>
    private sealed record MoneyDial(Task<HttpResponseMessage> Send, FennenorSentMarkContent? Mark);

    /// <summary>The race's only decider: whichever connection takes it wins and every other dial's connection is closed unwritten.</summary>
    private sealed class MoneyPress
    {
        private readonly object _lock = new();
        private readonly TaskCompletionSource _taken = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// A taken state holds the dial's number, counted from one, so zero is free to mean open.
        /// </summary>
        private int _state; // 0 open, >0 taken by the dial with that number, < 0 closed unwritten

        public Task Taken => _taken.Task;
        public bool IsOpen { get { lock (_lock) return _state == 0; } }

        public bool TryTake(int dial)
        {
            lock (_lock)
            {
                if (_state != 0) return false;
                _state = dial;
            }
            // The task is completed outside the lock; its continuations run asynchronously, so
            // waiters never run while the lock is held.
            _taken.TrySetResult();
            return true;
        }

        public int Close()
        {
            lock (_lock)
            {
                // A press still open at close turns negative, so any later TryTake fails and the
                // dial's connection is never written.
                if (_state == 0) _state = -1;
                return Math.Max(_state, 0);
            }
        }

        /// <summary>While the press is open the handshake is recorded on the lane's tracker; once it is decided, only the unrecorded validator judges.</summary>
        public bool Validate(Lane lane, object sender,
            X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
        {
            // The check of the state and the choice of callback sit under one lock, so a handshake
            // cannot be recorded on the lane after the race has been decided.
            lock (_lock)
                return (_state == 0 ? lane.Callback : lane.Unrecorded)(sender, certificate, chain, errors);
        }
    }

    /// <summary>
    /// One generation with its roads' channel handlers, built under one book and one strictness.
    /// </summary>
    private sealed class Generation(FennenorRoadBook book, bool strict)
    {
        public FennenorRoadBook Book { get; } = book;
        public bool Strict { get; } = strict;
        public Dictionary<string, Slot> Slots { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>One road's lanes and trackers.</summary>
    private sealed class Slot(FennenorRoad road)
    {
        public FennenorRoad Road { get; } = road;
        public TrustTracker ApiTrust { get; } = new();
        public TrustTracker NoteTrust { get; } = new();
        public Lane?[] Lanes { get; } = new Lane?[3]; // indexed by FennenorRoadChannel
    }

    /// <summary>
    /// One channel's handler and its callback's own tracker, with a count of attempts inside it:
    /// a retired handler is closed by the last attempt to leave.
    /// </summary>
    private sealed class Lane(HttpMessageInvoker invoker, RemoteCertificateValidationCallback callback, TrustTracker trust)
    {
        public HttpMessageInvoker Invoker => invoker;
        public RemoteCertificateValidationCallback Callback => callback;
        public TrustTracker Trust => trust;
        /// <summary>The connect for the money race's dials — null when the road is dialed through its URL's host.</summary>
        public Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>>? Connect
        {
            get; init;
        }
        /// <summary>The validator that does not record a hop's trust.</summary>
        public RemoteCertificateValidationCallback? Unrecorded
        {
            get; init;
        }
        public int InFlight { get; set; }
        public bool Retired { get; set; }
    }

    /// <summary>
    /// The learned class and last refusal of one road handler: recorded from its own
    /// verifications, read when one of its attempts fails.
    /// </summary>
    internal sealed class TrustTracker
    {
        private readonly object _lock = new();
        private FennenorRoadTrust _class;
        private long _refusals;
        private string? _lastRefusal;
        private FennenorRoadTrust _lastRefusalTrust;

        public FennenorRoadTrust Class
        {
            get { lock (_lock) return _class; }
        }
        public long Refusals
        {
            get { lock (_lock) return _refusals; }
        }

        /// <summary>Keeps the worst class seen so far.</summary>
        public void Accept(FennenorRoadTrust verdict)
        {
            lock (_lock) _class = FennenorRoadIdentity.Worse(_class, verdict);
        }

        public void Refuse(string outcome, FennenorRoadTrust trust)
        {
            lock (_lock)
            {
                _refusals++;
                _lastRefusal = outcome;
                _lastRefusalTrust = trust;
            }
        }

        public (string? Outcome, FennenorRoadTrust Trust) RefusalOf(Exception error, long refusalsBefore)
        {
            // Only TLS authentication failures can carry a refusal; anything else reports none,
            // even when a refusal was counted in between.
            if (!HasInside<AuthenticationException>(error)) return (null, FennenorRoadTrust.None);
            lock (_lock)
                return _refusals > refusalsBefore ? (_lastRefusal, _lastRefusalTrust) : (null, FennenorRoadTrust.None);
        }

        private static bool HasInside<T>(Exception error) where T : Exception
        {
            for (var e = error; e is not null; e = e.InnerException)
                if (e is T) return true;
            return false;
        }
    }
}
