namespace ServiceLib.Fennenor.Roads;

/// <summary>
/// A way to reach the service, and what it can be used for.
/// </summary>
/// <remarks>
/// There are three kinds of way.
/// <list type="bullet">
/// <item><description><c>N</c> — a host name.</description></item>
/// <item><description><c>P</c> — an address the name points to.</description></item>
/// <item><description><c>I</c> — an address with its own pins.</description></item>
/// </list>
/// Two ways are equal when their <see cref="Id"/> is.
/// </remarks>
public sealed class FennenorRoad : IEquatable<FennenorRoad>
{
    /// <summary>
    /// A name road on this port leaves the port out of its Id.
    /// </summary>
    public const int DefaultPort = 443;

    internal FennenorRoad(
        FennenorRoadKind kind,
        string? host,
        string? ip,
        int port,
        IReadOnlyList<string> pins,
        double weight,
        FennenorRoadOrigin origin,
        FennenorRoadScope scope,
        int tier = 1)
    {
        Kind = kind;
        Host = host;
        Ip = ip;
        Port = port;
        // The pins are copied, so a later change to the caller's list does not reach this road.
        Pins = Array.AsReadOnly(pins.ToArray());
        Weight = weight;
        Origin = origin;
        Scope = scope;
        Tier = tier;
        // Weight, pins, origin, scope and tier are not part of the Id, so two roads that differ
        // only in these are equal.
        Id = MakeId(kind, host, ip, port);
    }

    public FennenorRoadKind Kind { get; }

    /// <summary>Set for <see cref="FennenorRoadKind.N"/> and <see cref="FennenorRoadKind.P"/>.</summary>
    public string? Host { get; }

    /// <summary>Set for <see cref="FennenorRoadKind.P"/> and <see cref="FennenorRoadKind.I"/>.</summary>
    public string? Ip { get; }

    public int Port { get; }

    /// <summary>
    /// The pins that speak for this address.
    /// Empty for <see cref="FennenorRoadKind.N"/>.
    /// </summary>
    public IReadOnlyList<string> Pins { get; }

    public double Weight { get; }

    public FennenorRoadOrigin Origin { get; }

    public FennenorRoadScope Scope { get; }

    /// <summary>
    /// The order in which ways of the same use are tried: <c>1</c> before <c>2</c>.
    /// </summary>
    public int Tier { get; }

    /// <summary>
    /// A stable identifier built from the kind, the host, the address and the port.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// The order in which ways are tried: addresses the name points to come last.
    /// </summary>
    public int Rank => Kind == FennenorRoadKind.P ? 2 : 1;

    /// <summary>What actually connects.</summary>
    public string DialAddress => Ip ?? Host!;

    public bool IsFull => Scope == FennenorRoadScope.Full;

    public static string MakeId(FennenorRoadKind kind, string? host, string? ip, int port) => kind switch
    {
        FennenorRoadKind.N when port == DefaultPort => "N:" + host,
        FennenorRoadKind.N => $"N:{host}:{port}",
        FennenorRoadKind.P => $"P:{host}@{ip}:{port}",
        _ => $"I:{ip}:{port}",
    };

    public bool Equals(FennenorRoad? other)
        => other is not null && string.Equals(Id, other.Id, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is FennenorRoad other && Equals(other);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Id);

    public override string ToString() => Id;
}
