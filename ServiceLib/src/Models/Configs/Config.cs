namespace ServiceLib.Models.Configs;

/// <summary>The program's settings, saved as JSON in the config folder.</summary>
[Serializable]
public class Config
{
    /// <summary>The profile the core runs.</summary>
    public string? IndexId { get; set; }

    public UiItem UiItem { get; set; } = new();

    public TunModeItem TunModeItem { get; set; } = new();

    public List<InItem> Inbound { get; set; } = [];

    public CheckUpdateItem CheckUpdateItem { get; set; } = new();

    public ConstItem ConstItem { get; set; } = new();

    public SystemProxyItem SystemProxyItem { get; set; } = new();

    public SimpleDNSItem SimpleDNSItem { get; set; } = new();

    public Mux4RayItem Mux4RayItem { get; set; } = new();

    public Mux4SboxItem Mux4SboxItem { get; set; } = new();

    public Fragment4RayItem Fragment4RayItem { get; set; } = new();

    public List<CoreTypeItem> CoreTypeItem { get; set; } = [];
}

[Serializable]
public class UiItem
{
    public FennenorUxItem FennenorUx { get; set; } = new();
}

[Serializable]
public class TunModeItem
{
    public bool EnableTun { get; set; }

    public bool KillSwitchEnabled { get; set; }

    /// <summary>The user said no to the elevation prompt for TUN mode; not asked again.</summary>
    public bool TunElevationDeclined { get; set; }
}

/// <summary>A local inbound of the core; the SOCKS one is what the program's own requests use.</summary>
[Serializable]
public class InItem
{
    public string Protocol { get; set; } = EInboundProtocol.socks.ToString();

    public int LocalPort { get; set; }
}
