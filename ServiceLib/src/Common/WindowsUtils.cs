using Microsoft.Win32;

namespace ServiceLib.Common;

/// <summary>Registry access; off Windows reads give the default and writes do nothing.</summary>
public static class WindowsUtils
{
    public static string RegReadValue(RegistryHive hive, string path, string name, string def)
    {
        if (!OperatingSystem.IsWindows())
        {
            return def;
        }
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            using var key = root.OpenSubKey(path, false);
            return key?.GetValue(name)?.ToString() ?? def;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("RegReadValue", ex);
            return def;
        }
    }

    public static void RegWriteValue(RegistryHive hive, string path, string name, object value)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            using var key = root.CreateSubKey(path, true);
            if (value is string s && s.IsNullOrEmpty())
            {
                key.DeleteValue(name, false);
            }
            else
            {
                key.SetValue(name, value);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("RegWriteValue", ex);
        }
    }
}
