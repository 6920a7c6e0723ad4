using System.Runtime.Versioning;
using ServiceLib.Common;

namespace ServiceLib.Services.KillSwitch;

/// <summary>
/// The Windows Firewall side of the kill switch: its rules share one rule group, so removing the
/// group lifts whatever the fallback left behind.
/// </summary>
public static class WindowsFirewallFallback
{
    public const string GroupName = "Fennenor Kill Switch";

    /// <summary>
    /// Removes every firewall rule of the group through the firewall's COM policy (HNetCfg.FwPolicy2).
    /// True when none is left (also when there was none); false when the policy can't be read or a
    /// removal fails.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool DeleteGroupStatic()
    {
        try
        {
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: true)!;
            dynamic policy = Activator.CreateInstance(type)!;
            var names = new List<string>();
            foreach (dynamic rule in policy.Rules)
            {
                if (string.Equals((string?)rule.Grouping, GroupName, StringComparison.OrdinalIgnoreCase))
                {
                    names.Add((string)rule.Name);
                }
            }
            foreach (var name in names)
            {
                policy.Rules.Remove(name);
            }
            return true;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(WindowsFirewallFallback), ex);
            return false;
        }
    }
}
