// Part of the plain backend stand-in (stubs/Backend): the state behind the roads' routes, the
// served note with its signer, and the subscriptions. Not the real backend.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Stubs.Backend;

/// <summary>One subscription the stand-in serves at GET /sub/{id}.</summary>
public sealed class StandInSubscription
{
    public required string Id { get; init; }
    /// <summary>Full core configs; the body is their JSON array.</summary>
    public List<JsonObject> Configs { get; } = [];
    public long Upload { get; set; }
    public long Download { get; set; }
    public long Total { get; set; }
    public DateTimeOffset Expire { get; set; }

    public string Userinfo() =>
        $"upload={Upload}; download={Download}; total={Total}; expire={Expire.ToUnixTimeSeconds()}";
}

/// <summary>One server of the list, by its code (country key and position number).</summary>
public sealed record StandInServer(string Code, string Country, string CountryFlag, string City, int LoadPercent, bool IsRecommended);

public sealed partial class BackendState
{
    /// <summary>The port of the roads in the notes, unless the listening URL names another.</summary>
    public const int DefaultPort = 18443;
    public const string DefaultUrl = "https://127.0.0.1:18443";
    public const string MainHost = "api.fennenor.test";
    public const string NoteKeyId = "standin-1";
    /// <summary>The shipped (baked) note has version 1; the stand-in serves a newer one by default.</summary>
    public const long BakedNoteVersion = 1;
    /// <summary>The subscription every fresh stand-in holds.</summary>
    public const string SeededSubId = "0d6f4c1e-6a3b-4b8e-9f55-2f4c7d1a9e01";

    private static readonly string CertDir = Path.Combine(AppContext.BaseDirectory, "certs");

    public int Port { get; set; } = DefaultPort;
    public long NoteVersion { get; set; } = BakedNoteVersion + 1;
    public DateTimeOffset NoteIssuedAt { get; set; } = DateTimeOffset.UtcNow;
    public Dictionary<string, StandInSubscription> Subscriptions { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The servers /api/.../servers lists; each is one config of the seeded subscription.</summary>
    public List<StandInServer> Servers { get; } =
    [
        new("NL-1", "Netherlands", "🇳🇱", "Amsterdam", 12, true),
        new("DE-1", "Germany", "🇩🇪", "Frankfurt", 40, false),
        new("LV-1", "Latvia", "🇱🇻", "Riga", 75, false),
    ];

    private string? _noteEnvelope;
    private long _noteEnvelopeVersion = -1;

    public BackendState()
    {
        var sub = new StandInSubscription
        {
            Id = SeededSubId, Upload = 1_048_576, Download = 52_428_800, Total = 107_374_182_400,
            Expire = DateTimeOffset.UtcNow.AddDays(30),
        };
        foreach (var server in Servers)
        {
            sub.Configs.Add(ServerConfig(server));
        }
        Subscriptions[sub.Id] = sub;
    }

    /// <summary>
    /// A full config the Debian v2ray core runs: a loopback SOCKS inbound with a user/password
    /// account (the program puts its session port and credential on it) and a freedom outbound,
    /// so every "server" leads straight out of this machine. The remarks carry the server's flag
    /// and position number, as the program matches profiles to server codes by them.
    /// </summary>
    public static JsonObject ServerConfig(StandInServer server) => new()
    {
        ["remarks"] = $"{server.CountryFlag} {server.City}-{server.Code.Split('-')[^1]}",
        ["log"] = new JsonObject { ["loglevel"] = "warning" },
        ["inbounds"] = new JsonArray(new JsonObject
        {
            ["tag"] = "socks",
            ["listen"] = "127.0.0.1",
            ["port"] = 10808,
            ["protocol"] = "socks",
            ["settings"] = new JsonObject
            {
                ["auth"] = "password",
                ["accounts"] = new JsonArray(new JsonObject { ["user"] = "standin", ["pass"] = "standin" }),
                ["udp"] = true,
            },
        }),
        ["outbounds"] = new JsonArray(new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom", ["settings"] = new JsonObject() }),
        ["routing"] = new JsonObject { ["domainStrategy"] = "AsIs", ["rules"] = new JsonArray() },
    };

    /// <summary>The stand-in's certificate (leaf and its root) with its key, from certs/.</summary>
    public static X509Certificate2 LoadCertificate()
    {
        using var pem = X509Certificate2.CreateFromPemFile(
            Path.Combine(CertDir, "standin.crt"), Path.Combine(CertDir, "standin.key"));
        // Re-imported from PKCS#12 so the key is usable by SslStream on every platform.
        return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>The SPKI pin of the stand-in's leaf certificate.</summary>
    public static string LeafPin()
    {
        using var leaf = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(CertDir, "standin.crt")));
        return "sha256/" + Convert.ToBase64String(SHA256.HashData(leaf.PublicKey.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>The note in force on this stand-in, signed on first use after its version changes.</summary>
    public string NoteEnvelope()
    {
        lock (Gate)
        {
            if (_noteEnvelope is null || _noteEnvelopeVersion != NoteVersion)
            {
                _noteEnvelope = SignEnvelope(NotePayload(NoteVersion, NoteIssuedAt, Port, LeafPin()));
                _noteEnvelopeVersion = NoteVersion;
            }
            return _noteEnvelope;
        }
    }

    /// <summary>A note payload whose roads lead to this stand-in on loopback.</summary>
    public static byte[] NotePayload(long version, DateTimeOffset issuedAt, int port, string leafPin)
    {
        var note = new JsonObject
        {
            ["schema_version"] = 1,
            ["version"] = version,
            ["issued_at"] = issuedAt.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["soft_expires_at"] = issuedAt.AddDays(30).ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["hard_expires_at"] = issuedAt.AddDays(90).ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["key_id"] = NoteKeyId,
            ["servers"] = new JsonArray(new JsonObject { ["code"] = "lo", ["ip"] = "127.0.0.1", ["port"] = port }),
            ["control_planes"] = new JsonArray(new JsonObject { ["host"] = MainHost, ["weight"] = 1 }),
            ["domain_pool"] = new JsonArray(),
            ["roads"] = new JsonArray(
                new JsonObject { ["id"] = "lo-ip", ["kind"] = "ip", ["host"] = "127.0.0.1", ["port"] = port, ["weight"] = 2, ["money"] = true, ["pin"] = new JsonArray(leafPin) },
                new JsonObject { ["id"] = "lo-name", ["kind"] = "name", ["host"] = MainHost, ["port"] = port, ["weight"] = 1, ["ip_pin"] = "127.0.0.1" }),
            ["name_roots"] = new JsonArray(),
        };
        return Encoding.UTF8.GetBytes(note.ToJsonString());
    }

    /// <summary>{"payload","sig","key_id"}: base64 payload bytes and their detached Ed25519 signature.</summary>
    public static string SignEnvelope(byte[] payload)
    {
        var der = Convert.FromBase64String(string.Concat(File.ReadAllLines(Path.Combine(CertDir, "note-signing.key"))
            .Where(l => !l.StartsWith("-----", StringComparison.Ordinal))));
        var signer = new Ed25519Signer();
        // A PKCS#8 Ed25519 key ends with its 32-byte seed.
        signer.Init(true, new Ed25519PrivateKeyParameters(der, der.Length - 32));
        signer.BlockUpdate(payload, 0, payload.Length);
        var envelope = new JsonObject
        {
            ["payload"] = Convert.ToBase64String(payload),
            ["sig"] = Convert.ToBase64String(signer.GenerateSignature()),
            ["key_id"] = NoteKeyId,
        };
        return envelope.ToJsonString();
    }
}
