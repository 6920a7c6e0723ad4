namespace ServiceLib.Handler;

/// <summary>The subscriptions and profiles, saved together beside the config.</summary>
public sealed class ProfileStore
{
    public List<SubItem> Subs { get; set; } = [];

    public List<ProfileItem> Profiles { get; set; } = [];
}

/// <summary>Loads and saves the config and the profile store as JSON in the config folder.</summary>
public static class ConfigHandler
{
    private static readonly object _storeLock = new();
    private static ProfileStore? _store;

    internal static ProfileStore Store
    {
        get
        {
            lock (_storeLock)
            {
                return _store ??= JsonUtils.Deserialize<ProfileStore>(ReadText(Global.ProfilesFileName)) ?? new ProfileStore();
            }
        }
    }

    /// <summary>The saved config, or a new one with the program's own screens and parts on.</summary>
    public static Config? LoadConfig()
    {
        var config = JsonUtils.Deserialize<Config>(ReadText(Global.ConfigFileName)) ?? NewConfig();
        if (!config.Inbound.Any(i => i.Protocol == nameof(EInboundProtocol.socks)))
        {
            config.Inbound.Add(new InItem { LocalPort = Global.DefaultSocksPort });
        }
        return config;
    }

    private static Config NewConfig() => new()
    {
        UiItem = new UiItem
        {
            FennenorUx = new FennenorUxItem
            {
                UseShell = true,
                UseConnect = true,
                UseServers = true,
                UseProfile = true,
                UseSettings = true,
                UsePurchase = true,
                UseSupportChat = true,
                UseSubUserinfo = true,
                UseFreshConnect = true,
                UsePaymentWatch = true,
                UseRoads = true,
            },
        },
    };

    public static async Task<int> SaveConfig(Config config)
    {
        return await WriteTextAsync(Global.ConfigFileName, JsonUtils.Serialize(config)).ConfigureAwait(false);
    }

    /// <summary>Saves the traffic and expiry figures of a subscription; 0 when saved.</summary>
    public static async Task<int> SaveSubUserinfo(SubItem sub)
    {
        lock (_storeLock)
        {
            var row = Store.Subs.FirstOrDefault(s => s.Id == sub.Id);
            if (row == null)
            {
                return -1;
            }
            row.SubUserinfoUpload = sub.SubUserinfoUpload;
            row.SubUserinfoDownload = sub.SubUserinfoDownload;
            row.SubUserinfoTotal = sub.SubUserinfoTotal;
            row.SubUserinfoExpire = sub.SubUserinfoExpire;
            row.SubUserinfoUpdated = sub.SubUserinfoUpdated;
        }
        return await SaveStoreAsync().ConfigureAwait(false);
    }

    /// <summary>Adds a subscription for <paramref name="url"/> unless one has it; 0 when stored.</summary>
    public static async Task<int> AddSubItem(Config config, string url)
    {
        if (url.IsNullOrEmpty())
        {
            return -1;
        }
        lock (_storeLock)
        {
            if (Store.Subs.Any(s => s.Url == url))
            {
                return 0;
            }
            Store.Subs.Add(new SubItem { Id = Utils.GetGuid(false), Remarks = Global.AppName, Url = url });
        }
        return await SaveStoreAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Turns a subscription body, a JSON array of full core configs, into profiles of
    /// <paramref name="subid"/>; a subscription's earlier profiles are replaced. The number added,
    /// or -1 when the body holds no config.
    /// </summary>
    public static async Task<int> AddBatchServers(Config config, string body, string subid, bool isSub)
    {
        if (JsonUtils.ParseJson(body) is not JsonArray array)
        {
            return -1;
        }
        var added = new List<ProfileItem>();
        foreach (var node in array.OfType<JsonObject>())
        {
            if (node["inbounds"] is null || node["outbounds"] is not JsonArray outbounds)
            {
                continue;
            }
            var (address, port) = FirstServer(outbounds);
            added.Add(new ProfileItem
            {
                IndexId = Utils.GetGuid(false),
                ConfigType = EConfigType.Custom,
                CoreType = node["routing"] is not null ? ECoreType.Xray : ECoreType.sing_box,
                Remarks = node["remarks"]?.GetValue<string>() ?? address,
                Address = address,
                Port = port,
                Subid = subid,
                CoreConfig = node.ToJsonString(),
            });
        }
        if (added.Count == 0)
        {
            return -1;
        }
        lock (_storeLock)
        {
            if (isSub)
            {
                Store.Profiles.RemoveAll(p => p.Subid == subid);
            }
            Store.Profiles.AddRange(added);
        }
        return await SaveStoreAsync().ConfigureAwait(false) == 0 ? added.Count : -1;
    }

    /// <summary>Makes <paramref name="indexId"/> the profile the core runs; 0 when saved.</summary>
    public static async Task<int> SetDefaultServerIndex(Config config, string? indexId)
    {
        if (indexId.IsNullOrEmpty() || !Store.Profiles.Any(p => p.IndexId == indexId))
        {
            return -1;
        }
        config.IndexId = indexId;
        return await SaveConfig(config).ConfigureAwait(false);
    }

    /// <summary>The first outbound with a server: Xray's vnext/servers lists, or sing-box's server fields.</summary>
    private static (string Address, int Port) FirstServer(JsonArray outbounds)
    {
        foreach (var outbound in outbounds.OfType<JsonObject>())
        {
            var settings = outbound["settings"];
            var server = settings?["vnext"]?[0] ?? settings?["servers"]?[0];
            if (server?["address"] is { } address)
            {
                return (address.ToString(), server["port"]?.GetValue<int>() ?? 0);
            }
            if (outbound["server"] is { } host)
            {
                return (host.ToString(), outbound["server_port"]?.GetValue<int>() ?? 0);
            }
        }
        return (string.Empty, 0);
    }

    private static Task<int> SaveStoreAsync()
    {
        string text;
        lock (_storeLock)
        {
            text = JsonUtils.Serialize(Store);
        }
        return WriteTextAsync(Global.ProfilesFileName, text);
    }

    private static string? ReadText(string file)
    {
        var path = Utils.GetConfigPath(file);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    /// <summary>Writes through a temp file and a move, so a crash never leaves half a file.</summary>
    private static async Task<int> WriteTextAsync(string file, string text)
    {
        try
        {
            var path = Utils.GetConfigPath(file);
            var tmp = path + "." + Utils.GetGuid(false) + ".tmp";
            await File.WriteAllTextAsync(tmp, text).ConfigureAwait(false);
            File.Move(tmp, path, true);
            return 0;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("ConfigHandler", ex);
            return -1;
        }
    }
}
