using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ServiceLib.Fennenor.Account;

/// <summary>
/// Reads a stable OS machine signal for device-id derivation.
/// Today only the Windows MachineGuid is read.
/// </summary>
public static class FennenorMachineIdentity
{
    /// <summary>
    /// Returns a trimmed machine signal, or <see langword="null"/> when this platform has
    /// no supported source or the read fails.
    /// </summary>
    public static string? TryReadStableSignal()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return null;
        }

        return TryReadMachineGuidWindows();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? TryReadMachineGuidWindows()
    {
        try
        {
            // The 64-bit view is asked for explicitly so a 32-bit process reads the same
            // MachineGuid as a 64-bit one.
            using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            // A missing key or a non-string value yields null, and the caller falls back to a
            // random id.
            var value = key?.GetValue("MachineGuid") as string;
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return value.Trim();
        }
        catch
        {
            return null;
        }
    }
}
