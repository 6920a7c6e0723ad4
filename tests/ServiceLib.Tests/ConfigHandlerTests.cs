using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;

namespace ServiceLib.Tests;

public class ConfigHandlerTests
{
    [Fact]
    public async Task AConfigSurvivesASaveAndLoad()
    {
        // Removing the config file first means the load below cannot pick up values left by an
        // earlier run.
        File.Delete(ServiceLib.Common.Utils.GetConfigPath(Global.ConfigFileName));
        var config = ConfigHandler.LoadConfig()!;
        var ux = config.UiItem.FennenorUx;
        ux.SelectedServerCode = "NL-1";
        ux.FavoriteServerCodes.Add("DE-2");
        config.TunModeItem.KillSwitchEnabled = true;
        Assert.Equal(0, await ConfigHandler.SaveConfig(config));

        var loaded = ConfigHandler.LoadConfig()!;
        Assert.Equal("NL-1", loaded.UiItem.FennenorUx.SelectedServerCode);
        Assert.Equal(["DE-2"], loaded.UiItem.FennenorUx.FavoriteServerCodes);
        Assert.True(loaded.TunModeItem.KillSwitchEnabled);
        // A loaded config holds exactly one inbound, so the save and load must not duplicate it.
        Assert.Single(loaded.Inbound);
    }

    private const string XrayConfig = """
        {"remarks":"NL-1 Amsterdam","inbounds":[{"protocol":"socks","port":10808}],
         "outbounds":[{"protocol":"vless","settings":{"vnext":[{"address":"127.0.0.1","port":8443}]}}],"routing":{}}
        """;

    private const string SingBoxConfig = """
        {"remarks":"DE-2","inbounds":[{"type":"tun"}],"outbounds":[{"type":"trojan","server":"127.0.0.2","server_port":9443}],
         "route":{},"dns":{}}
        """;

    [Fact]
    public async Task SubscriptionBodyBecomesProfilesThatReplaceTheEarlierOnes()
    {
        var config = new Config();
        var url = "https://example.test/sub/" + Guid.NewGuid();
        Assert.Equal(0, await ConfigHandler.AddSubItem(config, url));
        // Adding the same URL twice still returns 0, and the Single below shows it leaves only one
        // row.
        Assert.Equal(0, await ConfigHandler.AddSubItem(config, url));
        var sub = (await AppManager.Instance.SubItems()).Single(s => s.Url == url);

        // Each element of the JSON array becomes one profile. "inbounds"/"routing" are read as
        // Xray, and "route"/"dns" with "type" keys as sing-box.
        Assert.Equal(2, await ConfigHandler.AddBatchServers(config, $"[{XrayConfig},{SingBoxConfig}]", sub.Id, true));
        var profiles = await AppManager.Instance.ProfileItems(sub.Id);
        var nl = profiles.Single(p => p.Remarks == "NL-1 Amsterdam");
        Assert.Equal((EConfigType.Custom, ECoreType.Xray, "127.0.0.1", 8443), (nl.ConfigType, nl.CoreType!.Value, nl.Address, nl.Port));
        var de = profiles.Single(p => p.Remarks == "DE-2");
        Assert.Equal((ECoreType.sing_box, "127.0.0.2", 9443), (de.CoreType!.Value, de.Address, de.Port));

        Assert.Equal(0, await ConfigHandler.SetDefaultServerIndex(config, de.IndexId));
        Assert.Equal(de.IndexId, config.IndexId);

        // Passing true makes this batch replace the subscription's profiles, so NL-1 is gone
        // afterwards.
        Assert.Equal(1, await ConfigHandler.AddBatchServers(config, $"[{SingBoxConfig}]", sub.Id, true));
        Assert.Equal(["DE-2"], (await AppManager.Instance.ProfileItems(sub.Id)).Select(p => p.Remarks));

        // Text that is not a JSON config array fails with -1 instead of importing nothing.
        Assert.Equal(-1, await ConfigHandler.AddBatchServers(config, "vless://not-a-config", sub.Id, true));
        Assert.Equal(-1, await ConfigHandler.SetDefaultServerIndex(config, "no-such-profile"));
    }
}
