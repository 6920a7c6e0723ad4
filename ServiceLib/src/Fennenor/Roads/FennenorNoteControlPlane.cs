namespace ServiceLib.Fennenor.Roads;

/// <summary>
/// One control-plane host from the note. <see cref="IpPin"/> is the pinned IPv4 address announced
/// for this host, or empty when absent or malformed.
/// </summary>
public sealed record FennenorNoteControlPlane(string Host, string? IpPin, double Weight);
