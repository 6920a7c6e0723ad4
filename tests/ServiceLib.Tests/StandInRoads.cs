using System.Net;
using ServiceLib.Fennenor.Journal;
using ServiceLib.Fennenor.Roads;

namespace ServiceLib.Tests;

/// <summary>
/// The program's roads (note service with its cache file, book source, transport, layer, ladder)
/// over the stand-in: the transport's test hooks trust the stand-in's root and point the main host's
/// name at the stand-in. Everything it writes goes to its own temp folder.
/// </summary>
public sealed class StandInRoads : IDisposable
{
    public StandInRoads(BackendStandIn standIn, IReadOnlyDictionary<string, string>? noteKeys = null, string? bakedEnvelope = null)
    {
        Dir = Directory.CreateTempSubdirectory("fennenor-roads-").FullName;
        CachePath = Path.Combine(Dir, "fennenor_note.json");
        Journal = new FennenorJournal(Path.Combine(Dir, "journal.log"));
        Service = NewService(noteKeys, bakedEnvelope);
        Service.Load();
        Books = new FennenorRoadBookSource(Service, FennenorBaked.MainHost);
        Transport = new FennenorRoadTransport(TransportOptions(standIn));
        Runtime = new FennenorRoadRuntime(Books, Transport, new FennenorRoadLayerOptions { Journal = () => Journal });
        LadderTransport = new FennenorRoadTransport(TransportOptions(standIn));
        Ladder = new FennenorNoteLadder(Service, LadderTransport, FennenorBaked.MainHost, () => true,
            new FennenorNoteLadderOptions { ListenNetworkChange = false, Journal = () => Journal, Diag = _ => { } });
    }

    public string Dir { get; }
    public string CachePath { get; }
    public FennenorJournal Journal { get; }
    public FennenorNoteService Service { get; }
    public FennenorRoadBookSource Books { get; }
    public FennenorRoadTransport Transport { get; }
    public FennenorRoadTransport LadderTransport { get; }
    public FennenorRoadRuntime Runtime { get; }
    public FennenorNoteLadder Ladder { get; }

    /// <summary>Another note service over the same cache file, as the next start of the program would build it.</summary>
    public FennenorNoteService NewService(IReadOnlyDictionary<string, string>? noteKeys = null, string? bakedEnvelope = null)
        => new(() => true, noteKeys ?? FennenorBaked.NoteKeys, bakedEnvelope ?? FennenorBaked.NoteEnvelope,
            new FennenorNoteCacheFile(CachePath), () => DateTimeOffset.UtcNow);

    public static FennenorRoadTransportOptions TransportOptions(BackendStandIn standIn) => new()
    {
        PinnedRoots = FennenorBaked.NameRootPins.ToArray(),
        StrictAlways = FennenorBaked.StrictAlways,
        ResetOnNetworkChange = false,
        ChainRootsForTests = [standIn.Root],
        ResolveNameForTests = host => string.Equals(host, FennenorBaked.MainHost, StringComparison.OrdinalIgnoreCase)
            ? standIn.EndPoint : null,
    };

    public void Dispose()
    {
        Ladder.Dispose();
        Transport.Dispose();
        LadderTransport.Dispose();
        Books.Dispose();
        try { Directory.Delete(Dir, recursive: true); } catch (IOException) { }
    }
}
