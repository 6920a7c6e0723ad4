/*
 * Wraps secret bytes per platform: on Windows it encrypts them with DPAPI tied to the current user
 * account, elsewhere it returns the same array unchanged. Data must be unprotected on the same
 * platform and under the same user that protected it.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace ServiceLib.Fennenor.Account;

/// <summary>Защита секрета. Windows: Data Protection API, привязан к учётке юзера;
/// на mac/Linux данные проходят без изменений. Снаружи то же Protect/Unprotect.</summary>
public sealed class FennenorSecretProtector : IFennenorSecretProtector
{
    public static readonly FennenorSecretProtector Instance = new();

    public byte[] Protect(byte[] plaintext) =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? WindowsProtect(plaintext) : plaintext;

    public byte[] Unprotect(byte[] ciphertext) =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? WindowsUnprotect(ciphertext) : ciphertext;

    [SupportedOSPlatform("windows")]
    private static byte[] WindowsProtect(byte[] plaintext) =>
        ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);

    [SupportedOSPlatform("windows")]
    private static byte[] WindowsUnprotect(byte[] ciphertext)
    {
        try
        {
            return ProtectedData.Unprotect(ciphertext, null, DataProtectionScope.CurrentUser);
        }
        catch
        {
            // Any DPAPI failure, such as data protected under another user account, yields null
            // instead of an exception, so callers must check for null.
            return null;
        }
    }
}
