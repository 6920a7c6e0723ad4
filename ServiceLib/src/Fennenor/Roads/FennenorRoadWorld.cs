using ServiceLib.Manager;
using ServiceLib.Models.Configs;

namespace ServiceLib.Fennenor.Roads;

/// <summary>The running roads: the book source, the transport and the layer over them.</summary>
public sealed class FennenorRoadRuntime
{
    public FennenorRoadRuntime(FennenorRoadBookSource books, FennenorRoadTransport transport, FennenorRoadLayerOptions? options = null)
    {
        Books = books ?? throw new ArgumentNullException(nameof(books));
        Transport = transport ?? throw new ArgumentNullException(nameof(transport));
        // A new book resets the transport's handlers and learned trust.
        books.AttachTransport(transport);
        Layer = new FennenorRoadLayer(books, transport, options);
    }

    public FennenorRoadLayer Layer { get; }
    public FennenorRoadBookSource Books { get; }
    public FennenorRoadTransport Transport { get; }
}

/// <summary>
/// Whether the roads are on (the UseRoads switch) and, while they are, the one runtime the program's
/// clients share, built over the note runtime's book source.
/// </summary>
public static class FennenorRoadWorld
{
    private static readonly object s_gate = new();
    private static readonly FennenorUxItem s_off = new();
    private static (FennenorNoteRuntimeParts Parts, FennenorRoadRuntime Runtime)? s_built;

    /// <summary>The program's switches; all off before the config is loaded.</summary>
    public static FennenorUxItem Switches => AppManager.Instance.Config?.UiItem?.FennenorUx ?? s_off;

    /// <summary>Read from the switch itself, never from whether a runtime stands.</summary>
    public static bool IsOn => Switches.UseRoads;

    /// <summary>The runtime while the roads are on, else null. The same instance while the note runtime stands.</summary>
    public static FennenorRoadRuntime? Current
    {
        get
        {
            if (!IsOn) return null;
            var parts = FennenorNoteRuntime.EnsureCreated();
            if (parts is null) return null;
            lock (s_gate)
            {
                if (s_built is { } built && ReferenceEquals(built.Parts, parts)) return built.Runtime;
                // The book is built from the note in force, so the baked or cached note is loaded first.
                parts.Service.Load();
                var transport = new FennenorRoadTransport(FennenorRoadTransportOptions.FromProfile(
                    FennenorBaked.Trust, () => Switches.NameTrustStrict));
                var runtime = new FennenorRoadRuntime(parts.Books, transport, new FennenorRoadLayerOptions
                {
                    NoteRefresh = parts.Ladder,
                    TunnelActive = TunnelActive,
                });
                s_built = (parts, runtime);
                return runtime;
            }
        }
    }

    /// <summary>Whether the tunnel owns this machine's traffic (TUN mode on).</summary>
    public static bool TunnelActive() => AppManager.Instance.Config?.TunModeItem?.EnableTun == true;

    internal static void ResetForTests()
    {
        lock (s_gate) s_built = null;
    }
}
