using ServiceLib.Common;
using System;
using System.Threading;

namespace ServiceLib.Fennenor.Roads;

public sealed record FennenorNoteRuntimeParts(
    FennenorNoteService Service,
    FennenorRoadBookSource Books,
    FennenorNoteLadder Ladder,
    FennenorRoadTransport LadderTransport = null);

public static class FennenorNoteRuntime
{
    private static readonly object s_gate = new object();
    private static FennenorNoteRuntimeParts s_parts;

    /// <summary>Null until EnsureCreated() or Start() has built the parts; stays null while
    /// roads are off (nothing is constructed then).</summary>
    public static FennenorNoteRuntimeParts Current => Volatile.Read(ref s_parts);

    /// <summary>Test-only factory: when set, EnsureCreated() uses it instead of building the
    /// real Service+Books+Ladder.</summary>
    internal static Func<FennenorNoteRuntimeParts> BuildForTests { get; set; }

    /// <summary>Builds the parts once while roads are on; returns null when they are off.</summary>
    public static FennenorNoteRuntimeParts EnsureCreated()
    {
        Func<bool> roadsOn = delegate { return FennenorRoadWorld.IsOn; };
        return EnsureCreated(roadsOn, BuildForTests ?? Build);
    }

    public static void Start()
    {
        // Any failure to build or start is logged and swallowed, so startup goes on without the
        // ladder.
        try { EnsureCreated()?.Ladder.Start(); }
        catch (Exception ex) { Logging.SaveLog(nameof(FennenorNoteRuntime), ex); }
    }

    internal static FennenorNoteRuntimeParts EnsureCreated(Func<bool> useRoads, Func<FennenorNoteRuntimeParts> build)
    {
        // The roads check runs before the cached parts are read, so turning roads off makes this
        // return null even after the parts were built.
        if (!useRoads()) return null; // Roads off ⇒ null and nothing constructed.
        FennenorNoteRuntimeParts parts = Volatile.Read(ref s_parts);
        if (parts is not null) return parts;
        // Double-checked creation: the lock-free read above serves the common case, and the
        // re-check under s_gate keeps build() to a single call when threads race.
        lock (s_gate)
        {
            // If build() throws, s_parts stays null and the next call tries again.
            if (s_parts is null) Volatile.Write(ref s_parts, build());
            return s_parts;
        }
    }

    internal static void ResetForTests()
    {
        // Clears under the same lock as creation, so a reset cannot interleave with a build in
        // progress.
        lock (s_gate) { Volatile.Write(ref s_parts, null); }
    }
    private static FennenorNoteRuntimeParts Build()
    {
        Func<bool> roadsOn = delegate { return FennenorRoadWorld.IsOn; };
        FennenorNoteService service = FennenorNoteService.CreateDefault();
        FennenorRoadBookSource books = new FennenorRoadBookSource(service, FennenorBaked.MainHost);
        // The transport reads NameTrustStrict through a delegate, so a later switch change takes
        // effect without rebuilding the parts.
        ServiceLib.Fennenor.Roads.FennenorRoadTransport ladderTransport = new ServiceLib.Fennenor.Roads.FennenorRoadTransport(ServiceLib.Fennenor.Roads.FennenorRoadTransportOptions.FromProfile(FennenorBaked.Trust, delegate { return FennenorRoadWorld.Switches.NameTrustStrict; }));
        FennenorNoteLadder ladder = new FennenorNoteLadder(service, ladderTransport, FennenorBaked.MainHost, roadsOn, null);
        return new FennenorNoteRuntimeParts(service, books, ladder, ladderTransport);
    }
}
