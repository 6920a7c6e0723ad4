using System.Net;
using ServiceLib.Fennenor.Freshness;

namespace ServiceLib.Fennenor.Roads;

/// <summary>
/// A foreign-rooted server certificate the transport saw, reported to the operator.
/// </summary>
/// <param name="Issuer">The issuer's distinguished name.</param>
public sealed record FennenorForeignRootSeen(string Issuer, FennenorRoadKind RoadKind);

/// <summary>
/// Per-channel body ceilings in bytes.
/// </summary>
public static class FennenorRoadLimits
{
    /// <summary>Note body ceiling: 64 KiB.</summary>
    public const long Note = 64 * 1024;

    /// <summary><c>/m/pc.json</c> body ceiling: 64 KiB.</summary>
    public const long PcJson = 64 * 1024;

    /// <summary>
    /// The API channel's ceiling: 4 MiB.
    /// </summary>
    public const long Api = 4 * 1024 * 1024;

    /// <summary>The status body path.</summary>
    public const string PcJsonPath = "/m/pc.json";

    /// <summary>
    /// The buffered ceiling for a channel and a path. The note channel and <c>/m/pc.json</c> get
    /// 64 KiB; everything else gets the API ceiling.
    /// </summary>
    public static long ForBuffered(FennenorRoadChannel channel, string path) =>
        channel == FennenorRoadChannel.Note || path == PcJsonPath ? Note : Api;
}

/// <summary>
/// Two bounded windows, one attempt long.
/// </summary>
/// <param name="HeadersWithin">Window within which the response headers must arrive.</param>
/// <param name="BodySilence">Longest quiet the body may go between reads.</param>
public sealed record FennenorAttemptLimits(TimeSpan HeadersWithin, TimeSpan BodySilence);

/// <summary>
/// A destination stream the body is copied into, with its size ceiling.
/// </summary>
/// <param name="Destination">The caller's writable stream.</param>
/// <param name="MaxBytes">The body ceiling.</param>
public sealed record FennenorRoadBodySink(Stream Destination, long MaxBytes);

/// <summary>The body was longer than its channel's ceiling.</summary>
/// <param name="Limit">The byte ceiling the body outgrew.</param>
public sealed class FennenorRoadBodyTooLargeException(long Limit)
    : IOException($"Fennenor body exceeds {Limit} bytes.")
{
    /// <summary>
    /// The ceiling that was exceeded is kept on the exception so a handler can report it without
    /// knowing the channel. Because it derives from IOException, code that catches IOException from
    /// the body copy also catches this case.
    /// </summary>
    public long Limit { get; } = Limit;
}

/// <summary>
/// Options for <see cref="FennenorRoadTransport"/>.
/// </summary>
public sealed class FennenorRoadTransportOptions
{
    /// <summary>Default connect window: 5 s.</summary>
    public static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Default per-endpoint dial step: 1 s.</summary>
    public static readonly TimeSpan DefaultMoneyDialStep = TimeSpan.FromSeconds(1);

    /// <summary>Builds options from a trust profile.</summary>
    public static FennenorRoadTransportOptions FromProfile(FennenorTrustProfile profile, Func<bool> nameTrustStrict) =>
        new()
        {
            PinnedRoots = profile.NameRootPins.ToArray(),
            StrictAlways = profile.StrictAlways,
            NameTrustStrict = nameTrustStrict
        };

    /// <summary>
    /// The per-endpoint dial step.
    /// </summary>
    public TimeSpan MoneyDialStep { get; init; } = DefaultMoneyDialStep;

    /// <summary>
    /// The pinned roots of the trust profile.
    /// </summary>
    public IReadOnlyCollection<string> PinnedRoots { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The name-trust setting, read when it is needed. Default: <c>false</c>.
    /// </summary>
    public Func<bool> NameTrustStrict { get; init; } = () => false;

    /// <summary>
    /// The trust profile's strict-always flag.
    /// </summary>
    public bool StrictAlways { get; init; }

    /// <summary>
    /// Notification of a foreign-rooted server identity.
    /// </summary>
    public Action<FennenorForeignRootSeen>? OnForeignRoot { get; init; }

    /// <summary>
    /// Whether a network change resets the transport.
    /// </summary>
    public bool ResetOnNetworkChange { get; init; } = true;

    /// <summary>
    /// The connect window, 5 s by default.
    /// </summary>
    public TimeSpan ConnectTimeout { get; init; } = DefaultConnectTimeout;

    /// <summary>Test seam: extra chain roots.</summary>
    internal IReadOnlyCollection<System.Security.Cryptography.X509Certificates.X509Certificate2>
        ChainRootsForTests { get; init; } = Array.Empty<System.Security.Cryptography.X509Certificates.X509Certificate2>();

    /// <summary>Test seam. Production: nothing.</summary>
    internal Func<int, Task>? MoneyBeforePressForTests { get; init; }

    /// <summary>Test seam. Production: nothing.</summary>
    internal Func<int, Task>? MoneyAfterPressForTests { get; init; }

    /// <summary>Test seam. Production: nothing.</summary>
    internal Action<int, System.Net.Http.SocketsHttpHandler>? MoneyDialForTests { get; init; }

    /// <summary>Test seam. Production: nothing.</summary>
    internal Action<int>? MoneyDialEndedForTests { get; init; }

    /// <summary>Test seam. Production: nothing.</summary>
    internal Func<Task>? MoneyBeforeCloseForTests { get; init; }

    /// <summary>Test seam. Production: nothing.</summary>
    internal Action<int>? MoneyRaceDecidedForTests { get; init; }

    /// <summary>Test seam: endpoint resolution. Production: the OS's.</summary>
    internal Func<string, IPEndPoint?>? ResolveNameForTests { get; init; }

    /// <summary>Test seam: dial gate.</summary>
    internal Func<IPEndPoint, CancellationToken, Task>? DialGateForTests { get; init; }
}

/// <summary>
/// One observed attempt.
/// </summary>
public sealed class FennenorRoadAttempt : IDisposable
{
    /// <summary>
    /// All state is fixed here except MsToHeaders, which is set afterwards through its init
    /// accessor. Response may be null while Error, HeaderStatus and the flags still describe how
    /// far the attempt got.
    /// </summary>
    internal FennenorRoadAttempt(FennenorRoadAttemptOrigin info, HttpResponseMessage? response, int? headerStatus,
        Exception? error, bool headersSent, bool callerCancelled, bool deadlineFired, FennenorRoadTrust trust,
        string? refusal = null, FennenorRoadTrust refusalTrust = FennenorRoadTrust.None)
    {
        Road = info.Road;
        Channel = info.Channel;
        // This attempt owns the response, and Dispose releases it. A caller that keeps Response
        // after disposing the attempt is holding a disposed message.
        Response = response;
        // HeaderStatus is taken as given, while Facts reads the status from Response. With no
        // response, Facts reports a null status even when HeaderStatus holds a value.
        HeaderStatus = headerStatus;
        // Error and Response are independent: an attempt can hold a response and also end with an
        // error, and Facts passes both to the verdict so it can weigh them together.
        Error = error;
        HeadersSent = headersSent;
        CallerCancelled = callerCancelled;
        // DeadlineFired and CallerCancelled are both kept so the verdict can tell a headers
        // timeout from a cancellation made by the caller, even when the same attempt shows both.
        DeadlineFired = deadlineFired;
        Trust = trust;
        Refusal = refusal;
        // RefusalTrust is kept apart from Trust so JournalTrust can log the trust value that led
        // to a refusal, while TrustedAnswer still judges the answer by Trust alone.
        RefusalTrust = refusalTrust;
    }

    /// <summary>The road this attempt used.</summary>
    public FennenorRoad Road { get; }

    /// <summary>Which channel this attempt used.</summary>
    public FennenorRoadChannel Channel { get; }

    /// <summary>The response: <c>null</c> means this attempt produced no answer.</summary>
    public HttpResponseMessage? Response { get; }

    /// <summary>HTTP status received before body bytes.</summary>
    public int? HeaderStatus { get; }

    /// <summary>The error the attempt ended with, if any.</summary>
    public Exception? Error { get; }

    /// <summary>True when the request headers were sent.</summary>
    public bool HeadersSent { get; }

    /// <summary>
    /// The trust outcome of this attempt.
    /// </summary>
    public FennenorRoadTrust Trust { get; }

    /// <summary>
    /// The refusal string for this attempt, or <c>null</c> when there is none.
    /// </summary>
    public string? Refusal { get; }

    /// <summary>
    /// The trust value behind <see cref="Refusal"/>.
    /// </summary>
    public FennenorRoadTrust RefusalTrust { get; }

    /// <summary>
    /// The trust to journal: <see cref="RefusalTrust"/> when there is a refusal, else <see cref="Trust"/>.
    /// </summary>
    public FennenorRoadTrust JournalTrust => Refusal is not null ? RefusalTrust : Trust;

    /// <summary>Milliseconds to response headers; <c>null</c> if none were received.</summary>
    public long? MsToHeaders { get; internal init; }

    /// <summary>True when the caller cancelled.</summary>
    public bool CallerCancelled { get; }

    /// <summary>True when the headers deadline fired.</summary>
    public bool DeadlineFired { get; }

    /// <summary>
    /// True when there is a response and its trust is proven.
    /// </summary>
    public bool TrustedAnswer =>
        Response is not null && FennenorRoadIdentity.IsProven(Trust);

    /// <summary>The verdict's per-attempt observations, derived from this attempt's fields.</summary>
    public FennenorAttemptFacts Facts() =>
        new(Error, Response is not null ? (int)Response.StatusCode : null, HeadersSent, DeadlineFired,
            CallerCancelled);

    /// <summary>
    /// The verdict's outcome, with <c>tls_other</c> replaced by the refusal string when there is one.
    /// </summary>
    public string OutcomeOf(FennenorAttemptVerdict verdict) =>
        verdict.Outcome == FennenorRoadIdentity.TlsOther && Refusal is not null ? Refusal : verdict.Outcome;

    /// <summary>Disposes the received response.</summary>
    public void Dispose() => Response?.Dispose();
}

/// <summary>
/// Carries the road and channel into the attempt constructor, so every recorded attempt names the
/// road and channel it used and callers never pass the two separately.
/// </summary>
internal sealed record FennenorRoadAttemptOrigin(FennenorRoad Road, FennenorRoadChannel Channel);
