using ServiceLib.Fennenor.Roads;

namespace ServiceLib;

public static class Global
{
    public const string AppName = "DorbeTec";
    public const string Loopback = "127.0.0.1";
    public const string InboundSocks = "socks";
    public const string ConfigFileName = "guiNConfig.json";
    public const string ProfilesFileName = "guiNProfiles.json";
    public const int DefaultSocksPort = 10808;

    /// <summary>The backend's base address: the shipped trust profile's main host.</summary>
    public static string FennenorApiBase => "https://" + FennenorBaked.MainHost;

    /// <summary>The signed desktop update manifest on the backend.</summary>
    public static string FennenorUpdateManifestUrl => FennenorApiBase + FennenorRoadLimits.PcJsonPath;

    /// <summary>The web billing page, opened when in-app purchase is off.</summary>
    public static string FennenorBillingUrl => FennenorApiBase + "/billing";
}

public static class AppConfig
{
    /// <summary>Support avatars: this prefix plus the Telegram user id, on the media host.</summary>
    public static string FennenorTgPicUrlPrefix => "https://" + FennenorBaked.MediaHost + "/media/tg/";
}
