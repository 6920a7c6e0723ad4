/*
 * System proxy settings. NotProxyLocalAddress starts true, and every other member starts at its
 * type default.
 */
namespace ServiceLib.Models.Configs;

[Serializable]
public class SystemProxyItem
{
    public ESysProxyType SysProxyType { get; set; }

    public bool NotProxyLocalAddress { get; set; } = true;

    public string? SystemProxyExceptions { get; set; }

    public string? SystemProxyAdvancedProtocol { get; set; }

    public string? CustomSystemProxyPacPath { get; set; }

    public string? CustomSystemProxyScriptPath { get; set; }
}
