/*
 * Holds the outcome of verifying an update. Three factories build its cases: a rejection that lets
 * the caller try another mirror, a final rejection, and an acceptance carrying the payload and its
 * freshness.
 */
namespace ServiceLib.Fennenor;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ServiceLib.Fennenor.Freshness;
using ServiceLib.Fennenor.Roads;
using ServiceLib.Common;

/// <summary>
/// Coarse result — the reason string is free-form on purpose.
/// </summary>
public sealed record FennenorVerifyResult(
    FennenorVerifyStatus Status,
    string? RejectReason,
    bool CanTryNextMirror,
    FennenorUpdatePayload? Payload,
    FennenorFreshness Freshness)
{
    /// <summary>
    /// Both rejection factories set no payload and HardExpired freshness, so they differ only in
    /// CanTryNextMirror. Only Accept carries usable data.
    /// </summary>
    public static FennenorVerifyResult NextMirror(string reason) =>
        new(FennenorVerifyStatus.Reject, reason, true, null, FennenorFreshness.HardExpired);

    public static FennenorVerifyResult Reject(string reason) =>
        new(FennenorVerifyStatus.Reject, reason, false, null, FennenorFreshness.HardExpired);

    public static FennenorVerifyResult Accept(FennenorUpdatePayload payload, FennenorFreshness freshness) =>
        new(FennenorVerifyStatus.Ok, null, false, payload, freshness);
}
