using System.Security.Cryptography;

namespace ServiceLib.Manager;

/// <summary>The loopback SOCKS inbound's user and password for this session.</summary>
public sealed record LoopbackSocksCredential(string User, string Pass);

/// <summary>The program's loaded config and its subscriptions and profiles.</summary>
public sealed class AppManager
{
    private static readonly Lazy<AppManager> _instance = new(() => new AppManager());
    public static AppManager Instance => _instance.Value;

    private Config? _config;

    /// <summary>The config the program runs with; loaded from the config folder on first use.</summary>
    public Config Config
    {
        get => _config ??= ConfigHandler.LoadConfig() ?? new Config();
        private set => _config = value;
    }

    /// <summary>Fresh for each run, so only this session's core accepts the program's own requests.</summary>
    public LoopbackSocksCredential LoopbackSocksCredential { get; } =
        new("u" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)),
            Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)));

    public bool InitApp(Config config)
    {
        Config = config;
        return true;
    }

    public Task<List<SubItem>> SubItems() => Task.FromResult(ConfigHandler.Store.Subs.ToList());

    public Task<SubItem?> GetSubItem(string? id) =>
        Task.FromResult(ConfigHandler.Store.Subs.FirstOrDefault(s => s.Id == id));

    /// <summary>The profiles of one subscription, or all when <paramref name="subid"/> is empty.</summary>
    public Task<List<ProfileItem>> ProfileItems(string? subid) =>
        Task.FromResult(ConfigHandler.Store.Profiles.Where(p => subid.IsNullOrEmpty() || p.Subid == subid).ToList());

    /// <summary>The local port of an inbound: this session's SOCKS port once chosen, else the configured one.</summary>
    public int GetLocalPort(EInboundProtocol protocol)
    {
        var configured = Config.Inbound.FirstOrDefault(i => i.Protocol == protocol.ToString())?.LocalPort ?? 0;
        return FennenorCorePorts.Current.Socks(configured > 0 ? configured : Global.DefaultSocksPort);
    }
}
