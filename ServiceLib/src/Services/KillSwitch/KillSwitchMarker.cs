/*
 * Keeps a Windows registry flag marking that blocking is in force. Arm writes it under
 * LocalMachine only, Disarm blanks it in both LocalMachine and CurrentUser, and IsArmed is true if
 * either hive holds it. Off Windows, every call does nothing and IsArmed returns false.
 */
using Microsoft.Win32;
using ServiceLib.Common;

namespace ServiceLib.Services.KillSwitch;

public static class KillSwitchMarker
{
    private const string RegSubKey = @"Software\Fennenor\KillSwitch";
    private const string RegValueName = "Blocking";
    private const string ArmedValue = "1";

    public static void Arm()
    {
        if (OperatingSystem.IsWindows())
        {
            WindowsUtils.RegWriteValue(RegistryHive.LocalMachine, RegSubKey, RegValueName, ArmedValue);
        }
    }

    public static void Disarm()
    {
        if (OperatingSystem.IsWindows())
        {
            WindowsUtils.RegWriteValue(RegistryHive.LocalMachine, RegSubKey, RegValueName, string.Empty);
            WindowsUtils.RegWriteValue(RegistryHive.CurrentUser, RegSubKey, RegValueName, string.Empty);
        }
    }

    public static bool IsArmed()
    {
        // Only an exact match with ArmedValue counts, so the empty string written by Disarm reads
        // as not armed.
        return OperatingSystem.IsWindows()
               && (WindowsUtils.RegReadValue(RegistryHive.LocalMachine, RegSubKey, RegValueName, string.Empty) == ArmedValue
                   || WindowsUtils.RegReadValue(RegistryHive.CurrentUser, RegSubKey, RegValueName, string.Empty) == ArmedValue);
    }
}
