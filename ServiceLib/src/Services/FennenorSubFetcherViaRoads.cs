using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using ServiceLib.Fennenor.Freshness;
using ServiceLib.Fennenor.Roads;
using ServiceLib.Common;

namespace ServiceLib.Services;

/// <summary>
/// <c>/sub</c> fetch that rides the owned roads and speaks their language.
/// </summary>
/// <remarks>
/// <para>
/// Serving another address, it hands the call to the fetcher it was given for the old
/// contract and behaves like it. For an own <c>/sub</c> address it answers
/// <c>Answered</c> with status, body and header.
/// </para>
/// <para>
/// Every own answer passes through its <see cref="FennenorSubOrigin"/>: first run is ensured
/// before fetching, and a 2xx whose trust is not proven, arriving while the origin is
/// confirmed, is no longer trusted on its content; a non-2xx stays content.
/// </para>
/// </remarks>
public sealed class FennenorSubFetcherViaRoads : ISubBodyFetcher, ISubUserinfoFetcher
{
    /// <summary>
    /// Read only from 2xx answers, and only its first value is kept.
    /// </summary>
    private const string UserinfoHeaderName = "Subscription-Userinfo";

    private readonly HttpClient _client;

    private readonly FennenorSubOrigin _origin;

    // where the old contract is plainly the answer
    private readonly ISubBodyFetcher _legacyBody;

    private readonly ISubUserinfoFetcher _legacyHeader;

    /// <param name="roads">
    /// The running roads the client is built from.
    /// </param>
    /// <param name="origin">
    /// The program’s standing with the origin. Every own answer is judged through it, and
    /// first run is ensured through it before fetching.
    /// </param>
    public FennenorSubFetcherViaRoads(FennenorRoadRuntime roads, FennenorSubOrigin origin, ISubBodyFetcher? legacyBody = null, ISubUserinfoFetcher? legacyHeader = null)
    {
        // The roads themselves are not kept; they are used only to build the client, so a null
        // roads must fail here rather than inside that build.
        ArgumentNullException.ThrowIfNull(roads);
        _origin = origin ?? throw new ArgumentNullException(nameof(origin));
        _client = FennenorRoadClient.Personal(roads);
        // With no fetcher given, the defaults serve every non-own address, so the old contract
        // holds even when nothing is passed in.
        _legacyBody = legacyBody ?? new DefaultSubBodyFetcher();
        _legacyHeader = legacyHeader ?? new DefaultSubUserinfoFetcher();
    }

    /// <summary>
    /// The User-Agent sent with every fetch, the same as <see cref="DefaultSubBodyFetcher"/>’s.
    /// </summary>
    public static string SubUserAgent => DefaultSubBodyFetcher.SubUserAgent;

    /// <summary>
    /// Always true: this fetcher reports the roads’ trust judgement with each answer.
    /// </summary>
    public bool ReportsRoadTrust => true;

    /// <summary>
    /// The origin this fetcher judges every own answer through.
    /// </summary>
    public FennenorSubOrigin Origin => _origin;

    /// <summary>
    /// Fetches through the roads with the default call deadline.
    /// </summary>
    public Task<FennenorSubFetchResult> FetchResultAsync(string url, bool blProxy = false)
        => FetchResultAsync(url, blProxy, FennenorDeadlineHandler.DefaultCallDeadline, CancellationToken.None);

    /// <summary>
    /// Fetches through the roads, bounded by <paramref name="deadline"/> and joined to
    /// <paramref name="cancellationToken"/>.
    /// </summary>
    public async Task<FennenorSubFetchResult> FetchResultAsync(
        string url, bool blProxy, TimeSpan deadline, CancellationToken cancellationToken)
    {
        // Only an own /sub address changes standing, so every other address keeps the
        // legacy fetcher's contract exactly as it was.
        var uuid = OwnSubId(url);
        // A null id covers both a non-https address and an https address that is not a /sub
        // address; neither touches the origin.
        if (uuid is null)
        {
            return await _legacyBody.FetchResultAsync(url, blProxy).ConfigureAwait(false);
        }

        // First run is ensured before any own fetch, so the origin state read later in AdmitAsync
        // is already settled.
        await _origin.EnsureFirstRunAsync().ConfigureAwait(false);

        var result = await FetchCoreAsync(url, deadline, cancellationToken).ConfigureAwait(false);
        // The body and header are dropped only after the origin state is read, so an unproven
        // answer keeps its content until the origin is confirmed.
        return await AdmitAsync(uuid, result).ConfigureAwait(false);
    }

    /// <summary>
    /// Commits an import of an answer taken through this fetcher through the origin.
    /// </summary>
    public Task<int> CommitImportAsync(string url, string subId, FennenorRoadTrust trust, Func<Task<int>> import)
    {
        // Only own /sub addresses can commit, since the origin keys its record by the id parsed
        // from the address.
        var uuid = OwnSubId(url)
                   ?? throw new ArgumentException("not an Fennenor /sub address", nameof(url));

        return _origin.CommitImportAsync(subId, uuid, trust, import);
    }

    /// <summary>
    /// Whether <paramref name="url"/> is an Fennenor <c>/sub</c> address — its own
    /// subscription fetch, the one standing this fetcher decides about.
    /// </summary>
    public static bool IsOwnSub(string? url) => url is not null && OwnSubId(url) is not null;

    /// <summary>
    /// Whether the outcome is an answer with a 2xx status.
    /// </summary>
    public static bool IsAnswered2xx(FennenorSubFetchResult r)
        => r.Outcome == FennenorSubTransport.Answered && r.Status is >= 200 and < 300;

    /// <inheritdoc />
    public async Task<FennenorSubFetch> FetchWithUserinfoAsync(string url, bool blProxy = false)
    {
        // This check is repeated here rather than left to FetchResultAsync so that other addresses
        // reach the legacy FetchWithUserinfoAsync and keep its own result shape.
        if (OwnSubId(url) is null)
        {
            return await _legacyBody.FetchWithUserinfoAsync(url, blProxy).ConfigureAwait(false);
        }

        var r = await FetchResultAsync(url, blProxy).ConfigureAwait(false);
        // A non-2xx answer, a transport failure or a withheld body all collapse to a fetch with
        // both parts null.
        return IsAnswered2xx(r)
            ? new FennenorSubFetch(r.Body, r.UserinfoHeader)
            : new FennenorSubFetch(null, null);
    }

    /// <inheritdoc />
    public async Task<string?> FetchAsync(string url, bool blProxy = false)
    {
        if (OwnSubId(url) is null)
        {
            return await _legacyBody.FetchAsync(url, blProxy).ConfigureAwait(false);
        }

        // Going through FetchWithUserinfoAsync applies the same 2xx and trust rules, so a withheld
        // answer yields null here too.
        return (await FetchWithUserinfoAsync(url, blProxy).ConfigureAwait(false)).Body;
    }

    /// <inheritdoc />
    public async Task<string?> FetchHeaderAsync(string url, bool blProxy = false)
    {
        // Every address other than an own /sub address keeps the legacy header fetcher.
        var uuid = OwnSubId(url);
        if (uuid is null)
        {
            return await _legacyHeader.FetchHeaderAsync(url, blProxy).ConfigureAwait(false);
        }

        try
        {
            // The header is held to the same standing as the body.
            await _origin.EnsureFirstRunAsync().ConfigureAwait(false);
            var result = await FetchCoreAsync(
                    url, FennenorDeadlineHandler.DefaultCallDeadline, CancellationToken.None)
                .ConfigureAwait(false);

            // This mirrors AdmitAsync: an unproven 2xx is refused only while the origin is
            // confirmed, and the origin state is read only for an unproven 2xx.
            if (!IsAnswered2xx(result)
                || (!result.IsProvenTrust && await _origin.StateAsync(uuid).ConfigureAwait(false) is FennenorSubOriginState.Confirmed))
            {
                return null;
            }

            return result.UserinfoHeader;
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, never its message, and any fault becomes a null
            // header.
            Logging.SaveLog("Fennenor /sub date probe via roads: " + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// The common end of every own-<c>/sub</c> answer: a 2xx whose trust is not proven,
    /// arriving while the origin is confirmed, keeps its outcome but loses its body and
    /// header.
    /// </summary>
    private async Task<FennenorSubFetchResult> AdmitAsync(string uuid, FennenorSubFetchResult result)
    {
        // A non-2xx answer and a proven 2xx pass through untouched, and the origin state is not
        // read for either.
        if (!IsAnswered2xx(result) || result.IsProvenTrust)
        {
            return result;
        }

        // The outcome and status stay, so callers still see that an answer arrived even though its
        // content is withheld.
        return await _origin.StateAsync(uuid).ConfigureAwait(false) is not FennenorSubOriginState.Confirmed
            ? result
            : result with { Body = null, UserinfoHeader = null };
    }

    /// <summary>
    /// Whether the layer decided for the answer <paramref name="response"/>, as recorded
    /// on its request. A request that says nothing falls back to whether its trust is proven.
    /// </summary>
    internal static bool DecidesOf(HttpResponseMessage response)
        => (response.RequestMessage?.Options.TryGetValue(
                FennenorRoadLayer.DecidesOption, out bool decides) ?? false)
            ? decides
            : FennenorRoadIdentity.IsProven(TrustOf(response));

    /// <summary>
    /// The identity <paramref name="response"/> was taken under, exactly as the layer
    /// recorded it for that send; <see cref="FennenorRoadTrust.None"/> where nothing says.
    /// </summary>
    internal static FennenorRoadTrust TrustOf(HttpResponseMessage response)
        => (response.RequestMessage?.Options.TryGetValue(
                FennenorRoadLayer.TrustOption, out FennenorRoadTrust trust) ?? false)
            ? trust
            : FennenorRoadTrust.None;

    private async Task<FennenorSubFetchResult> FetchCoreAsync(
        string url, TimeSpan deadline, CancellationToken cancellationToken)
    {
        // The installed roads are addressed relatively: only the path and query of the
        // address in hand are sent.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(url).PathAndQuery, UriKind.Relative));
        request.Headers.TryAddWithoutValidation("User-Agent", SubUserAgent);

        // The layer enforces whatever deadline the request carries.
        request.Options.Set(FennenorDeadlineHandler.DeadlineOption, deadline);

        // Taken now, so the wait is measured monotonically against the deadline.
        var sentAt = Stopwatch.GetTimestamp();

        try
        {
            // The caller's token cancels the send; the deadline itself is left to the layer
            // through the option set above.
            using var response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false);

            // The body is read in full before the deadline check, so reading time counts against
            // the deadline.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            var layerTrust = TrustOf(response);
            var status = (int)response.StatusCode;
            // The header is ignored on non-2xx answers, so only a successful answer can carry
            // userinfo.
            var userinfo = status is >= 200 and < 300 && response.Headers.TryGetValues(UserinfoHeaderName, out var values) ? values.FirstOrDefault() : null;
            // An answer past the deadline reports the transport, not a content that
            // happened to arrive.
            if (Stopwatch.GetElapsedTime(sentAt) > deadline)
            {
                // A late answer is reported as Deadline even with a 2xx and a full body, and its
                // content is dropped.
                return Transport(FennenorSubTransport.Deadline);
            }

            var result = new FennenorSubFetchResult(body, status, layerTrust,
                FennenorSubTransport.Answered, userinfo);
            // Where the layer's decision differs from the recorded trust, it travels with
            // the result.
            var decides = DecidesOf(response);
            // Decides is set only where it differs from IsProvenTrust, so a result that matches
            // keeps its default shape.
            return decides != result.IsProvenTrust
                ? result with { Decides = decides }
                : result;
        }
        catch (Exception e) when (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation the caller asked for escapes; a cancellation from a timeout
            // while the token is still live is sorted like any other fault.
            return OutcomeOf(e, deadline);
        }
    }

    /// <summary>
    /// Sorts a failed road fetch into the transport outcome it stands for.
    /// </summary>
    // A read deadline reaches the caller as OperationCanceledException — the same type
    // as the caller asking to stop. What separates them is the inner exception: a timeout
    // cancellation names a TimeoutException beneath.
    internal static FennenorSubFetchResult OutcomeOf(Exception ex, TimeSpan deadline)
    {
        switch (ex)
        {
            // With a deadline shorter than the default, a timeout is reported as Deadline; at or
            // above the default it is reported as a ReadTimeout.
            case OperationCanceledException when HasInner<TimeoutException>(ex):
                return Transport(deadline < FennenorDeadlineHandler.DefaultCallDeadline
                    ? FennenorSubTransport.Deadline
                    : FennenorSubTransport.ReadTimeout);
            case OperationCanceledException:
                return Transport(FennenorSubTransport.ReadTimeout);
            // This case comes before the HttpRequestException cases, so a send the road refused is
            // never counted as NoRoad.
            case FennenorRoadNotSentException:
                return Transport(FennenorSubTransport.NotSent);
            // A status was received, so this is an answer.
            case HttpRequestException { StatusCode: { } status }:
                return new FennenorSubFetchResult(null, (int)status, FennenorRoadTrust.None, FennenorSubTransport.Answered, null);
            // The answer failed validation or framing.
            case HttpRequestException { HttpRequestError: HttpRequestError.HttpProtocolError or
                HttpRequestError.InvalidResponse or HttpRequestError.ResponseEnded }:
                return Transport(FennenorSubTransport.Cut);
            // This case follows the status and framing cases, so a cancelled inner exception is
            // read as a timeout only where neither of those matched.
            case HttpRequestException when HasInner<OperationCanceledException>(ex):
                return Transport(FennenorSubTransport.ReadTimeout);
            // Every other transport fault is the road's inability to put the query through.
            case HttpRequestException or IOException or SocketException or AuthenticationException:
                return Transport(FennenorSubTransport.NoRoad);
            default:
                Logging.SaveLog("Fennenor /sub via roads fault: " + ex.GetType().Name);
                return Transport(FennenorSubTransport.Unknown);
        }
    }

    /// <summary>
    /// The subscription id of an own https <c>/sub</c> address, or null.
    /// </summary>
    private static string? OwnSubId(string? url)
        => Utils.TryUri(url)?.Scheme == Uri.UriSchemeHttps
            ? FennenorFreshnessService.TryParseSubUuid(url)
            : null;

    private static FennenorSubFetchResult Transport(FennenorSubTransport outcome)
        => new(null, null, FennenorRoadTrust.None, outcome, null);

    /// <summary>
    /// Whether <paramref name="e"/> has a <typeparamref name="T"/> anywhere in its
    /// inner-exception chain — walked explicitly, since
    /// <c>OperationCanceledException.ToString</c> does not print the chain.
    /// </summary>
    private static bool HasInner<T>(Exception e) where T : Exception
    {
        for (var inner = e.InnerException; inner is not null; inner = inner.InnerException)
        {
            if (inner is T)
            {
                return true;
            }
        }

        return false;
    }
}
