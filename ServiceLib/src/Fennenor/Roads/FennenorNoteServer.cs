namespace ServiceLib.Fennenor.Roads;

/// <summary>
/// A server entry from the note: its code, IP address and port.
/// </summary>
public sealed record FennenorNoteServer(string Code, string Ip, int Port);
