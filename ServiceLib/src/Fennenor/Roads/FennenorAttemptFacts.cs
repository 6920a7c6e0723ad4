namespace ServiceLib.Fennenor.Roads;

using System.IO;
using System.Net.Http;
using System.Net.Sockets;

/// <summary>
/// The raw material of one HTTP attempt, as the transport knows it before any interpretation.
/// </summary>
/// <param name="Error">The exception that ended the attempt, or <c>null</c> when a response arrived.</param>
/// <param name="Status">The HTTP status code, or <c>null</c> when none produced a response.</param>
/// <param name="HeadersSent">Whether the request headers were sent by the time the attempt ended.</param>
/// <param name="OwnDeadlineFired">The per-call linked timeout source fired.</param>
/// <param name="CallerCancelled">The caller's token was cancelled.</param>
public sealed record FennenorAttemptFacts(
    Exception? Error,
    int? Status,
    bool HeadersSent,
    bool OwnDeadlineFired,
    bool CallerCancelled);

/// <summary>What one attempt established — the only shape the controller receives.</summary>
/// <param name="Kind">The class of the attempt.</param>
/// <param name="Strike">Whether the attempt counts as a strike against the link.</param>
/// <param name="Outcome">
/// <c>ok:&lt;code&gt;</c> on success,
/// <c>connect_timeout</c>/<c>read_timeout</c>/<c>dns_fail</c>/<c>connect_fail</c>/<c>rst</c>/<c>cut</c>/
/// <c>cancel_user</c>/<c>deadline</c>/<c>tls_other</c> on failure.
/// </param>
/// <param name="Status">The HTTP status of an answered attempt; <c>null</c> otherwise.</param>
/// <param name="MayHaveLeft">Whether a byte of this attempt may have reached the stack.</param>
public sealed record FennenorAttemptVerdict(
    FennenorAttemptKind Kind,
    bool Strike,
    string Outcome,
    int? Status,
    bool MayHaveLeft);

/// <summary>
/// Turns one attempt's facts into its verdict — a pure function.
/// </summary>
/// <remarks>
/// Deliberately static and side-effect-free, so the whole ordered decision list is testable as a table
/// with no host and no network. Order is load-bearing: an answer beside a dead link is an answer.
/// </remarks>
public static class FennenorAttemptClassifier
{
    /// <summary>
    /// Rules are tried in order and the first match wins; moving one changes the verdict for inputs
    /// that match several.
    /// </summary>
    public static FennenorAttemptVerdict Classify(FennenorAttemptFacts facts)
    {
        // Any HTTP status the client surfaced as a response is classed as an answer, never as a cut.
        int? status = facts.Error switch
        {
            null => facts.Status,
            HttpRequestException { StatusCode: { } code } => (int)code,
            _ => null,
        };

        // An answer beats every cancellation or deadline flag: a 503 that arrives as the caller
        // cancels is still "ok:503" with no strike.
        if (status is { } answered)
        {
            return new FennenorAttemptVerdict(
                FennenorAttemptKind.Answered,
                Strike: false,
                Outcome: $"ok:{answered}",
                Status: answered,
                MayHaveLeft: true);
        }

        // Caller cancellation is checked before the own deadline, so when both fired the verdict
        // is cancel_user; neither counts as a strike.
        if (facts.CallerCancelled)
        {
            return new FennenorAttemptVerdict(FennenorAttemptKind.UserCancelled, false, "cancel_user", null, facts.HeadersSent);
        }

        if (facts.OwnDeadlineFired)
        {
            return new FennenorAttemptVerdict(FennenorAttemptKind.DeadlineFired, false, "deadline", null, facts.HeadersSent);
        }

        // Headers already received turn a transport failure into a cut; without them it is a
        // failed connect.
        var kind = facts.HeadersSent ? FennenorAttemptKind.Cut : FennenorAttemptKind.ConnectFailed;

        return facts.Error switch
        {
            OperationCanceledException cancelled =>
                HasTimeoutInside(cancelled)
                    ? facts.HeadersSent
                        ? new FennenorAttemptVerdict(FennenorAttemptKind.Cut, Strike: true,
                            "connect_timeout", null, MayHaveLeft: true)
                        : new FennenorAttemptVerdict(FennenorAttemptKind.ConnectFailed, Strike: true,
                            "connect_timeout", null, MayHaveLeft: false)
                    : new FennenorAttemptVerdict(FennenorAttemptKind.Cut, Strike: true, "read_timeout",
                        null, MayHaveLeft: true),

            HttpRequestException hre =>
                hre.HttpRequestError switch
                {
                    HttpRequestError.NameResolutionError => new FennenorAttemptVerdict(
                        kind, Strike: true, "dns_fail", null,
                        MayHaveLeft: facts.HeadersSent),

                    HttpRequestError.ConnectionError => new FennenorAttemptVerdict(
                        kind, Strike: true, "connect_fail", null,
                        MayHaveLeft: facts.HeadersSent),

                    HttpRequestError.SecureConnectionError => new FennenorAttemptVerdict(
                        kind, Strike: true, FennenorRoadIdentity.TlsOther, null,
                        MayHaveLeft: facts.HeadersSent),

                    HttpRequestError.ProxyTunnelError => new FennenorAttemptVerdict(
                        kind, Strike: true, "connect_fail", null,
                        MayHaveLeft: facts.HeadersSent),

                    HttpRequestError.HttpProtocolError or HttpRequestError.InvalidResponse or HttpRequestError.ResponseEnded => new FennenorAttemptVerdict(
                        FennenorAttemptKind.Cut, Strike: true, "cut", null, MayHaveLeft: true),

                    // RST or an unclassified transport fault.
                    HttpRequestError.Unknown => new FennenorAttemptVerdict(FennenorAttemptKind.Cut, true,
                        IsReset(hre) ? "rst" : "cut", null, MayHaveLeft: true),

                    _ => new FennenorAttemptVerdict(FennenorAttemptKind.Cut, false, "cut", null, true)
                },

            IOException or SocketException =>
                new FennenorAttemptVerdict(FennenorAttemptKind.Cut, Strike: true, "cut", null,
                    MayHaveLeft: true),

            _ =>
                new FennenorAttemptVerdict(FennenorAttemptKind.Cut, Strike: false, "cut", null,
                    MayHaveLeft: true),
        };
    }

    static bool HasTimeoutInside(Exception e)
    {
        // Only inner exceptions are searched, never e itself, so a bare TimeoutException passed as
        // e returns false.
        for (Exception? current = e.InnerException; current != null; current = current.InnerException)
        {
            if (current is TimeoutException)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>A TCP RST anywhere on the faulting leg — the socket is what distinguishes rst from cut.</summary>
    static bool IsReset(Exception e)
    {
        for (Exception? current = e.InnerException; current != null; current = current.InnerException)
        {
            if (current is SocketException { SocketErrorCode: SocketError.ConnectionReset })
            {
                return true;
            }
        }

        return false;
    }
}
