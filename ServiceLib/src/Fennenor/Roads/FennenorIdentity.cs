using System.Net.Security;

namespace ServiceLib.Fennenor.Roads;

/// <summary>
/// What is read off one TLS handshake: policy errors, time validity and the certificate pins of the chain.
/// </summary>
public sealed record FennenorHandshakeFacts(SslPolicyErrors Errors,
    bool TimeInvalid,
    string? LeafPin,
    IReadOnlyList<string> ChainPins,
    string? TopIssuer,
    string? TopPin);

/// <summary>
/// Pin sets for roots, kept apart from note roots, with a Strict flag. How they are applied is left
/// to the code that consumes these rules.
/// </summary>
public sealed record FennenorIdentityRules(
    IReadOnlyCollection<string> PinnedRoots,
    IReadOnlyCollection<string> NoteRoots,
    bool Strict);
