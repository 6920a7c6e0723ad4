using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace ServiceLib.Fennenor.Roads;

/// <summary>The outcome of opening a signed envelope: Ok with the exact signed bytes, or a failure and its reason.</summary>
public sealed record FennenorEnvelopeResult(FennenorEnvelopeStatus Status, string? Reason, byte[] RawPayload);

/// <summary>
/// The signed envelope {"payload","sig","key_id"}: payload is the base64 of the signed bytes, sig the
/// base64 of their detached Ed25519 signature, key_id names one of the pinned 32-byte public keys.
/// </summary>
public static class FennenorSignedEnvelope
{
    private const int KeyBytes = 32;
    private const int SigBytes = 64;

    public static FennenorEnvelopeResult Open(string envelopeJson, IReadOnlyDictionary<string, string> pinnedKeysHex)
    {
        string? payload, sig, keyId;
        try
        {
            using var doc = JsonDocument.Parse(envelopeJson ?? "");
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Fail(FennenorEnvelopeStatus.NotEnvelope, "not_envelope");
            payload = StringOf(root, "payload");
            sig = StringOf(root, "sig");
            keyId = StringOf(root, "key_id");
        }
        catch (JsonException)
        {
            return Fail(FennenorEnvelopeStatus.NotEnvelope, "not_envelope");
        }
        if (payload is null || sig is null || keyId is null)
            return Fail(FennenorEnvelopeStatus.NotEnvelope, "not_envelope");

        if (!pinnedKeysHex.TryGetValue(keyId, out var keyHex))
            return Fail(FennenorEnvelopeStatus.UnknownKey, "unknown_key");

        byte[] raw, signature, key;
        try
        {
            raw = Convert.FromBase64String(payload);
            signature = Convert.FromBase64String(sig);
            key = Convert.FromHexString(keyHex);
        }
        catch (FormatException)
        {
            return Fail(FennenorEnvelopeStatus.Malformed, "envelope_encoding");
        }
        if (signature.Length != SigBytes || key.Length != KeyBytes)
            return Fail(FennenorEnvelopeStatus.Malformed, "envelope_encoding");

        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(key, 0));
        verifier.BlockUpdate(raw, 0, raw.Length);
        return verifier.VerifySignature(signature)
            ? new FennenorEnvelopeResult(FennenorEnvelopeStatus.Ok, null, raw)
            : Fail(FennenorEnvelopeStatus.BadSignature, "bad_signature");
    }

    private static string? StringOf(JsonElement root, string name)
        => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    private static FennenorEnvelopeResult Fail(FennenorEnvelopeStatus status, string reason) => new(status, reason, []);
}
