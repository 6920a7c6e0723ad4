namespace ServiceLib.Models.Entities;

/// <summary>A server profile. A subscription's profiles carry its id in <see cref="Subid"/>.</summary>
[Serializable]
public class ProfileItem
{
    public string IndexId { get; set; } = string.Empty;

    public EConfigType ConfigType { get; set; }

    public string Remarks { get; set; } = string.Empty;

    public string Address { get; set; } = string.Empty;

    public int Port { get; set; }

    public string Subid { get; set; } = string.Empty;

    /// <summary>The whole core config of a <see cref="EConfigType.Custom"/> profile.</summary>
    public string? CoreConfig { get; set; }

    public ECoreType? CoreType { get; set; }
}
