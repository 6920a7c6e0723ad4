using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace ServiceLib.Common;

public static class Utils
{
    public static string StartupPath() => AppContext.BaseDirectory;

    /// <summary>The config folder beside the program (created on demand), or a file in it.</summary>
    public static string GetConfigPath(string filename = "")
    {
        var dir = Path.Combine(StartupPath(), "guiConfigs");
        Directory.CreateDirectory(dir);
        return filename.IsNullOrEmpty() ? dir : Path.Combine(dir, filename);
    }

    /// <summary>A file in the program's temp folder (created on demand).</summary>
    public static string GetTempPath(string filename = "")
    {
        var dir = Path.Combine(StartupPath(), "guiTemps");
        Directory.CreateDirectory(dir);
        return filename.IsNullOrEmpty() ? dir : Path.Combine(dir, filename);
    }

    public static string GetExePath() => Environment.ProcessPath ?? Path.Combine(StartupPath(), Global.AppName);

    public static string GetExeName(string name) => IsWindows() ? $"{name}.exe" : name;

    public static bool IsWindows() => OperatingSystem.IsWindows();

    public static bool IsAdministrator()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Environment.IsPrivilegedProcess;
        }
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    public static Uri? TryUri(string? url)
    {
        try
        {
            return url.IsNullOrEmpty() ? null : new Uri(url);
        }
        catch (UriFormatException)
        {
            return null;
        }
    }

    /// <summary>A new GUID, whole, or as a short decimal number for file names.</summary>
    public static string GetGuid(bool full = true)
    {
        var guid = Guid.NewGuid();
        return full ? guid.ToString("D") : BitConverter.ToInt64(guid.ToByteArray(), 0).ToString(CultureInfo.InvariantCulture);
    }

    public static string GetMd5(string str) =>
        Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(str)));

    public static string UrlEncode(string url) => Uri.EscapeDataString(url);

    /// <summary>The address with an internationalised host name in its ASCII (punycode) form.</summary>
    public static string GetPunycode(string url)
    {
        var uri = TryUri(url);
        if (uri == null || uri.Host == uri.IdnHost)
        {
            return url;
        }
        return new UriBuilder(uri) { Host = uri.IdnHost }.Uri.AbsoluteUri;
    }

    public static string Base64Encode(string plainText, bool removePadding = false)
    {
        var text = Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
        return removePadding ? text.TrimEnd('=') : text;
    }

    /// <summary>"DorbeTec/1.2.3", or with the build date when <paramref name="blFull"/>.</summary>
    public static string GetVersion(bool blFull = true) =>
        blFull
            ? $"{Global.AppName} - {GetVersionInfo()} - {File.GetLastWriteTime(GetExePath()):yyyy/MM/dd}"
            : $"{Global.AppName}/{GetVersionInfo()}";

    /// <summary>The program's version as 2 to 4 dotted numbers, without any build suffix.</summary>
    public static string GetVersionInfo()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(Utils).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? assembly.GetName().Version?.ToString(3)
                      ?? "1.0.0";
        var plus = version.IndexOfAny(['+', '-']);
        return plus > 0 ? version[..plus] : version;
    }
}
