namespace ServiceLib.Fennenor.Roads;

/// <summary>
/// One serving address learned from a note. <see cref="Host"/> is the IPv4 literal for an "ip" road
/// and the hostname for a "name" road. <see cref="IpPin"/> is the note's pinned IPv4 address for the
/// road, or empty when absent or malformed. <see cref="Pins"/> holds the validated SPKI pins; an
/// "ip" road always carries at least one.
/// </summary>
public sealed record FennenorNoteRoad(
    string Id,
    string Kind,
    string Host,
    int Port,
    string? IpPin,
    double Weight,
    bool Money,
    IReadOnlyList<string> Pins);
