using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ServiceLib.Handler.SysProxy;

/// <summary>
/// The Windows system proxy (WinINet settings of the current user).
/// </summary>
[SupportedOSPlatform("windows")]
public static class ProxySettingWindows
{
    private const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const int INTERNET_OPTION_REFRESH = 37;
    private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

    /// <summary>
    /// Turns the system proxy off (direct connection: no proxy server, no PAC script) and tells
    /// running programs the settings changed.
    /// </summary>
    public static bool UnsetProxy()
    {
        using (var key = Registry.CurrentUser.CreateSubKey(InternetSettingsKey, writable: true))
        {
            key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
            key.DeleteValue("AutoConfigURL", throwOnMissingValue: false);
        }
        return InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0)
            && InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
    }
}
