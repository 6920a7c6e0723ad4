namespace ServiceLib.Enums;

/// <summary>Profile kinds. The integer values go into saved fingerprints: keep them stable.</summary>
public enum EConfigType
{
    /// <summary>A full core config, as a subscription body carries it.</summary>
    Custom = 2,
    SOCKS = 4,
}
