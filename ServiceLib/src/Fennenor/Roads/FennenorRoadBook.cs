namespace ServiceLib.Fennenor.Roads;

/// <summary>
/// The ways of a profile, ordered and immutable.
/// </summary>
/// <remarks>
/// A request takes what it was given at its start; a new note builds a new book.
/// Each road keeps its own pin set.
/// </remarks>
public sealed class FennenorRoadBook
{
    private readonly IReadOnlyList<FennenorRoad> _personal;
    private readonly IReadOnlyDictionary<string, FennenorRoad> _byId;
    private readonly IReadOnlyDictionary<string, string> _serverById;

    private FennenorRoadBook(string mainHost, long noteVersion, FennenorRoadOrigin origin,
        List<FennenorRoad> roads, int dropped, IReadOnlyList<string> nameRoots)
    {
        NameRoots = Array.AsReadOnly(nameRoots.ToArray());
        MainHost = mainHost;
        NoteVersion = noteVersion;
        Origin = origin;
        Dropped = dropped;

        // Ways are sorted by rank, then by higher weight, then by Id, so the order is fully
        // decided and the same note always gives the same order.
        var ordered = roads.OrderBy(r => r.Rank).ThenByDescending(r => r.Weight)
            .ThenBy(r => r.Id, StringComparer.Ordinal).ToArray();
        All = Array.AsReadOnly(ordered);
        // The personal list keeps only Full ways and reorders them by tier; OrderBy is stable, so
        // rank and weight order is kept within a tier.
        _personal = Array.AsReadOnly(ordered.Where(r => r.Scope == FennenorRoadScope.Full).OrderBy(r => r.Tier).ToArray());
        // Build joins duplicates by Id, so ToDictionary does not meet a repeated key.
        _byId = ordered.ToDictionary(r => r.Id, StringComparer.Ordinal);
        _serverById = GroupServers(ordered);
    }

    /// <summary>The profile's main host, which is always one of its name roads.</summary>
    public string MainHost { get; }

    /// <summary>
    /// The <c>version</c> of the note the book was taken from, or <c>0</c> when there was none.
    /// </summary>
    public long NoteVersion { get; }

    /// <summary>
    /// Where the book came from: a verified note, or the built-in names.
    /// </summary>
    public FennenorRoadOrigin Origin { get; }

    /// <summary>
    /// Every way, in the order they are tried.
    /// </summary>
    internal IReadOnlyList<FennenorRoad> All { get; }

    /// <summary>How many entries of the note were refused.</summary>
    public int Dropped { get; }

    /// <summary>
    /// The name roots of the note, as given.
    /// </summary>
    public IReadOnlyList<string> NameRoots { get; }

    /// <summary>
    /// The ways to try for a purpose, in the order they should be tried.
    /// </summary>
    public IReadOnlyList<FennenorRoad> RoadsFor(FennenorRoadUse use)
        => use == FennenorRoadUse.SignedOrPublic ? All : _personal;

    /// <summary>
    /// The ways for a purpose that are still alive.
    /// For the service, only the tier 1 ways when any of them is alive.
    /// </summary>
    public IReadOnlyList<FennenorRoad> RoadsFor(FennenorRoadUse use, Func<FennenorRoad, bool> isAlive)
    {
        ArgumentNullException.ThrowIfNull(isAlive);
        var ranked = RoadsFor(use).Where(isAlive).ToList();
        if (use == FennenorRoadUse.SignedOrPublic) return ranked;
        // For the service, the tier 2 ways are used only when no living tier 1 way is left.
        var primary = ranked.Where(road => road.Tier == 1).ToList();
        return primary.Count > 0 ? primary : ranked;
    }

    /// <summary>One way of the book, if it is the right kind for the purpose.</summary>
    public FennenorRoad? Find(string id, FennenorRoadUse use)
        => id is not null && _byId.TryGetValue(id, out FennenorRoad? road)
           && (use == FennenorRoadUse.SignedOrPublic || road.IsFull)
            ? road
            : null;

    /// <summary>The server a way belongs to. An address repeated under different names is one server.</summary>
    public string ServerOf(FennenorRoad road)
        => _serverById.TryGetValue(road.Id, out string? id) ? id : "road:" + road.Id;

    /// <summary>Whether two ways are the same port on the same machine.</summary>
    public bool SameServer(FennenorRoad a, FennenorRoad b)
        => string.Equals(ServerOf(a), ServerOf(b), StringComparison.Ordinal);

    /// <summary>Every way to the same port at the same address.</summary>
    internal IReadOnlyList<FennenorRoad> SameAddressRoads(FennenorRoad road)
    {
        string address = AddressOf(road);
        return All.Where(r => string.Equals(AddressOf(r), address, StringComparison.Ordinal)).ToList();
    }

    private static string AddressOf(FennenorRoad road)
        => road.Kind == FennenorRoadKind.N ? $"h:{road.Host}:{road.Port}" : $"a:{road.Ip}:{road.Port}";

    /// <summary>
    /// Joins ways that share a host or an address at the same port.
    /// </summary>
    private static IReadOnlyDictionary<string, string> GroupServers(IReadOnlyList<FennenorRoad> roads)
    {
        // This is a union-find over Ids; each root is the ordinally smallest Id in its group, so a
        // server's name does not depend on the order of the roads.
        var parent = roads.ToDictionary(r => r.Id, r => r.Id, StringComparer.Ordinal);
        string Find(string id)
        {
            while (parent[id] != id) id = parent[id];
            return id;
        }

        void Union(string a, string b)
        {
            string ra = Find(a), rb = Find(b);
            if (ra == rb) return;
            if (string.CompareOrdinal(ra, rb) < 0) parent[rb] = ra; else parent[ra] = rb;
        }

        var byAddress = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var road in roads)
        {
            // A P road carries both a host key and an address key, so it joins a name road to
            // every road at the same address and port.
            var keys = new List<string>(2);
            if (road.Host is not null) keys.Add($"h:{road.Host}:{road.Port}");
            if (road.Ip is not null) keys.Add($"a:{road.Ip}:{road.Port}");
            foreach (var key in keys)
                if (byAddress.TryGetValue(key, out string? owner)) Union(road.Id, owner);
                else byAddress[key] = road.Id;
        }

        // A road that is not in this book gets "road:" plus its Id from ServerOf, so it never
        // matches any "srv:" group.
        return roads.ToDictionary(r => r.Id, r => "srv:" + Find(r.Id), StringComparer.Ordinal);
    }

    /// <summary>
    /// The book for a note in force, without the domain pool.
    /// </summary>
    public static FennenorRoadBook FromInForce(FennenorNoteInForce inForce, string mainHost)
    {
        var note = inForce?.Note;
        // A note from anywhere other than the cache or the network, or no note at all, makes the
        // book Baked.
        var origin = inForce?.Source is FennenorNoteSource.Cache or FennenorNoteSource.Network
            ? FennenorRoadOrigin.Verified : FennenorRoadOrigin.Baked;
        return Build(note, origin, mainHost);
    }

    /// <summary>
    /// The book the note fetch walks, with the domain pool.
    /// </summary>
    public static FennenorRoadBook ForNoteLadder(FennenorNoteInForce inForce, string mainHost)
    {
        var note = inForce?.Note;
        var origin = inForce?.Source is FennenorNoteSource.Cache or FennenorNoteSource.Network
            ? FennenorRoadOrigin.Verified : FennenorRoadOrigin.Baked;
        return Build(note, origin, mainHost, withDomainPool: true);
    }

    /// <summary>The way book for the current profile, from its note and its main host.</summary>
    /// <remarks>
    /// When there is no note the only road is the main host's name.
    /// </remarks>
    internal static FennenorRoadBook Build(FennenorNote? note, FennenorRoadOrigin origin,
        string mainHost, bool withDomainPool = false)
    {
        // The check runs on the name as given; it is lower-cased only afterwards.
        if (!FennenorHostForm.IsHostName(mainHost))
            throw new ArgumentException("the main host of the profile is not a host name", nameof(mainHost));

        string main = mainHost.ToLowerInvariant();
        // Control hosts are collected before any road is built, so a name road listed before its
        // control plane still gets the Full scope.
        var controlHosts = new HashSet<string>(
            (note?.ControlPlanes ?? []).Select(p => p.Host.ToLowerInvariant()),
            StringComparer.Ordinal);

        var roads = new List<FennenorRoad>();
        var indexById = new Dictionary<string, int>(StringComparer.Ordinal);
        int dropped = 0;

        foreach (var cp in note?.ControlPlanes ?? [])
        {
            if (!FennenorHostForm.IsHostName(cp.Host)) { dropped++; continue; }
            UpsertName(cp.Host.ToLowerInvariant(), FennenorRoad.DefaultPort, cp.IpPin, Weight(cp.Weight));
        }

        foreach (var road in note?.Roads ?? [])
        {
            // An out-of-range port drops the entry whatever its kind.
            if (road.Port is < 1 or > 65535)
                { dropped++; continue; }
            switch (road.Kind)
            {
                case "ip":
                    // An address road needs at least one pin, and every pin has to be well formed,
                    // or the whole entry is dropped.
                    if (!FennenorHostForm.IsCanonicalIpv4(road.Host) || road.Pins.Count == 0
                        || !road.Pins.All(FennenorTrustProfile.IsSpkiPin))
                        { dropped++; continue; }
                    // An address with its own pins, without a name.
                    Upsert(new FennenorRoad(FennenorRoadKind.I,
                        host: null, ip: road.Host, port: road.Port,
                        pins: road.Pins.Distinct(StringComparer.Ordinal).ToArray(),
                        weight: Weight(road.Weight), origin: origin, scope: FennenorRoadScope.Full));
                    break;
                case "name":
                    if (!FennenorHostForm.IsHostName(road.Host)) { dropped++; continue; }
                    UpsertName(road.Host.ToLowerInvariant(), road.Port, road.IpPin, Weight(road.Weight));
                    break;
                default:
                    dropped++; break;
            }
        }

        // Domain pool: names only, at the default port with no pin.
        foreach (string h in withDomainPool ? (note?.DomainPool ?? []) : [])
        {
            if (!FennenorHostForm.IsHostName(h)) { dropped++; continue; }
            // A domain pool name is lower-cased before Upsert, so one already in the book is not
            // added twice.
            UpsertName(h.ToLowerInvariant(), FennenorRoad.DefaultPort, ipPin: "", weight: 1d);
        }

        // The main host is always a road.
        if (!indexById.ContainsKey(FennenorRoad.MakeId(FennenorRoadKind.N, main, null, FennenorRoad.DefaultPort)))
            Upsert(new FennenorRoad(FennenorRoadKind.N, main, null, FennenorRoad.DefaultPort,
                pins: [], weight: 1, origin: FennenorRoadOrigin.Baked, scope: FennenorRoadScope.Full));

        return new FennenorRoadBook(main, note?.Version ?? 0L, origin, roads, dropped, note?.NameRoots ?? []);

        void Upsert(FennenorRoad road)
        {
            if (!indexById.TryGetValue(road.Id, out int i))
            {
                indexById[road.Id] = roads.Count;
                roads.Add(road);
                return;
            }
            var existing = roads[i];
            // One address at one port is one endpoint: its pin set is the union,
            // so a second declared pin extends the first instead of contradicting it.
            if (road.Kind == FennenorRoadKind.I
                && road.Pins.Except(existing.Pins, StringComparer.Ordinal).Any())
                roads[i] = new FennenorRoad(existing.Kind, existing.Host, existing.Ip,
                    existing.Port, existing.Pins.Union(road.Pins, StringComparer.Ordinal).ToArray(),
                    existing.Weight, existing.Origin, existing.Scope, existing.Tier);
        }

        // The main host and the control planes are full ways; any other name only serves notes.
        void UpsertName(string host, int port, string? ipPin, double weight)
        {
            // Scope and tier are set here once; an Upsert for the same Id later keeps the earlier
            // road, so a control plane first listed as a name keeps Full.
            var scope = host == main || controlHosts.Contains(host)
                ? FennenorRoadScope.Full : FennenorRoadScope.NoteOnly;
            // Control plane names other than the main host are tier 2; the main host and note-only
            // names are tier 1.
            int tier = host == main || scope == FennenorRoadScope.NoteOnly ? 1 : 2;
            Upsert(new FennenorRoad(FennenorRoadKind.N, host, null, port,
                pins: [], weight: weight, origin: origin, scope: scope, tier: tier));

            // A null or empty pin adds no P road and counts nothing as dropped; a pin that is not
            // an IPv4 address drops only the P road, while the name road stays.
            if (string.IsNullOrEmpty(ipPin)) return;
            if (!FennenorHostForm.IsCanonicalIpv4(ipPin)) { dropped++; return; }
            Upsert(new FennenorRoad(FennenorRoadKind.P, host, ipPin, port,
                pins: [], weight: weight, origin: origin, scope: scope, tier: tier));
        }
    }

    /// <summary>
    /// Non-finite or non-positive weights become 0, so they sort after every positive weight.
    /// </summary>
    private static double Weight(double w)
        => !double.IsFinite(w) || w <= 0 ? 0 : w;
}
