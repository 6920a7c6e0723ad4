/*
 * Gives the library one static entry point to a trust profile and a note envelope string, both
 * read from UTF-8 resources embedded in this assembly on first access. The host, key, pin,
 * strictness and suffix accessors all forward to the parsed profile, so touching any of them
 * triggers the read and the parse.
 */
namespace ServiceLib.Fennenor.Roads;

using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using ServiceLib.Common;

/// <summary>
/// The baked accessors: the trust profile and the note envelope, read from embedded resource files.
/// </summary>
public static class FennenorBaked
{
    public const string TrustResourceName = "Fennenor.Baked.trust.json";
    public const string NoteResourceName = "Fennenor.Baked.note.json";

    /// <summary>The baked trust profile.</summary>
    public static FennenorTrustProfile Trust => _trust.Value;
    public static string MainHost => Trust.MainHost;
    public static IReadOnlyList<string> OwnHosts => Trust.OwnHosts;
    public static string MediaHost => Trust.MediaHost;
    public static IReadOnlyDictionary<string, string> NoteKeys => Trust.NoteKeys;
    public static IReadOnlyList<string> NameRootPins => Trust.NameRootPins;
    public static bool StrictAlways => Trust.StrictAlways;
    public static string UaSuffix => Trust.UaSuffix;

    /// <summary>
    /// No separator is added before the suffix, and an absent ua_suffix leaves only the product
    /// token and the version.
    /// </summary>
    public static string ProductUserAgent => "DorbeTec/" + Utils.GetVersionInfo() + UaSuffix;

    public static string NoteEnvelope => _noteEnvelope.Value;

    internal static string ReadResource(string name)
    {
        using var stream = typeof(FennenorBaked).Assembly.GetManifestResourceStream(name)
                           ?? throw new InvalidOperationException($"embedded resource {name} is missing from the build");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Default Lazy mode runs each loader once and caches a thrown exception too, so a missing
    /// resource or a rejected profile fails every later access the same way.
    /// </summary>
    private static readonly Lazy<FennenorTrustProfile> _trust = new(() => FennenorTrustProfile.Parse(ReadResource(TrustResourceName)));
    private static readonly Lazy<string> _noteEnvelope = new(() => ReadResource(NoteResourceName));
}
