// Part of the plain backend stand-in (stubs/Backend): the signed update manifest and the package
// it names. Not the real backend; the package is a small zip the stand-in builds, not a build of
// the program.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs.Backend;

public sealed partial class BackendState
{
    /// <summary>The version the manifest offers unless --update_version names another (the program is 1.0.0).</summary>
    public string UpdateVersion { get; set; } = "1.0.1";

    /// <summary>Set by a test's own call: the package is served with its last byte changed.</summary>
    public bool PackageOffByOne { get; set; }

    private byte[]? _package;

    /// <summary>The package's path under /m/, the only paths the program fetches over its roads.</summary>
    public string PackagePath => $"/m/DorbeTec-{UpdateVersion}.zip";

    /// <summary>The package as the manifest describes it: a zip holding one text file, built on first use (the version is set at start).</summary>
    public byte[] Package()
    {
        lock (Gate)
        {
            if (_package is null)
            {
                using var zip = new MemoryStream();
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
                {
                    using var entry = new StreamWriter(archive.CreateEntry("README.txt").Open(), Encoding.UTF8);
                    entry.Write($"DorbeTec {UpdateVersion}, a package of the backend stand-in.");
                }
                _package = zip.ToArray();
            }
            return _package;
        }
    }

    /// <summary>The bytes GET {PackagePath} answers with: the package, or one byte off when a test asked for it.</summary>
    public byte[] ServedPackage()
    {
        var bytes = Package().ToArray();
        if (PackageOffByOne) bytes[^1] ^= 1;
        return bytes;
    }

    /// <summary>The signed pc.json: the same envelope and key as the note, the payload in the update manifest's names.</summary>
    public string UpdateEnvelope()
    {
        var package = Package();
        var parts = UpdateVersion.Split('.').Select(int.Parse).Concat([0, 0]).ToArray();
        var manifest = new JsonObject
        {
            ["kind"] = "pc",
            ["schema_version"] = 1,
            // Each start of the stand-in issues a newer manifest.
            ["version"] = NoteIssuedAt.ToUnixTimeSeconds(),
            ["issued_at"] = NoteIssuedAt.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["soft_expires_at"] = NoteIssuedAt.AddDays(30).ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["hard_expires_at"] = NoteIssuedAt.AddDays(90).ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["pc"] = new JsonObject
            {
                ["version_name"] = UpdateVersion,
                // major, minor and patch packed as major * 1000000 + minor * 1000 + patch.
                ["version_code"] = parts[0] * 1_000_000 + parts[1] * 1000 + parts[2],
                ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(package)),
                ["size"] = package.Length,
                ["urls"] = new JsonArray($"https://{MainHost}{PackagePath}"),
            },
        };
        return SignEnvelope(Encoding.UTF8.GetBytes(manifest.ToJsonString()));
    }
}
