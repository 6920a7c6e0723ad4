namespace ServiceLib.Fennenor.Roads;

using System.Security.Cryptography;
using System.Text.Json;
using ServiceLib.Fennenor;

/// <summary>
/// One note server entry, given by code, address and port.
/// </summary>
public sealed record FennenorNoteServer(string Code, string Ip, int Port);

/// <summary>One control-plane candidate advertised in the note.</summary>
public sealed record FennenorNoteControlPlane(string Host, string IpPin, double Weight);
