namespace ServiceLib.Fennenor.Account;

/// <summary>Protects secrets at rest (DPAPI on Windows).</summary>
public interface IFennenorSecretProtector
{
    byte[] Protect(byte[] plaintext);

    byte[]? Unprotect(byte[] ciphertext);
}
