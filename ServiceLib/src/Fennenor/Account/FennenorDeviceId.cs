using System.Security.Cryptography;
using System.Text;
using ServiceLib.Common;

namespace ServiceLib.Fennenor.Account;

/// <summary>
/// Keeps one identifier per install: read from the protected file, else derived from the machine
/// signal, else random, then written back.
/// </summary>
public sealed class FennenorDeviceId
{
    private const string FileName = "fennenor_device_id.bin";
    private const string DerivationSalt = "fennenor.device.v1";

    private readonly string _filePath;
    private readonly IFennenorSecretProtector _protector;
    private readonly Func<string?> _machineSignalSource;
    private string? _cached;
    private readonly object _lock = new();

    /// <param name="configDir">The folder the id file is kept in.</param>
    /// <param name="protector">Encrypts the stored id; defaults to the singleton.</param>
    /// <param name="machineSignalSource">
    /// Returns the raw machine signal (e.g. Windows MachineGuid) or null when unavailable.
    /// Injectable for tests; defaults to an OS-specific reader.
    /// </param>
    public FennenorDeviceId(
        string configDir,
        IFennenorSecretProtector? protector = null,
        Func<string?>? machineSignalSource = null)
    {
        _filePath = Path.Combine(configDir, FileName);
        _protector = protector ?? FennenorSecretProtector.Instance;
        _machineSignalSource = machineSignalSource ?? FennenorMachineIdentity.TryReadStableSignal;
    }

    /// <summary>
    /// Returns the stable device id, generating and persisting it on first use.
    /// Without a machine signal a random id is generated and persisted like any other, so it
    /// stays the same on later calls.
    /// </summary>
    public string Get()
    {
        // The lock makes concurrent first calls generate and write a single id.
        lock (_lock)
        {
            if (_cached is not null)
            {
                return _cached;
            }

            var fromDisk = ReadExisting();
            if (!string.IsNullOrEmpty(fromDisk))
            {
                _cached = fromDisk;
                return fromDisk;
            }

            var signal = SafeReadSignal();
            string id;
            if (!string.IsNullOrEmpty(signal))
            {
                // The same machine signal always derives the same id, so a lost file is rebuilt
                // identically when the signal exists.
                id = Derive(signal);
            }
            else
            {
                id = Guid.NewGuid().ToString();
                Logging.SaveLog("FennenorDeviceId: no stable machine signal; using random per-install id");
            }

            // A failed write is ignored; the id is still cached, so it holds for this process, and
            // a random id may differ after a restart.
            Write(id);
            _cached = id;
            return id;
        }
    }

    private static string Derive(string signal)
    {
        // Lower-cased so the signal's letter case cannot change the id; the salt keeps the raw
        // signal out of the hash input alone.
        var material = signal.ToLowerInvariant() + "|" + DerivationSalt;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        // Always 64 lowercase hex characters, from SHA-256's 32 bytes.
        return Convert.ToHexStringLower(hash);
    }

    private string? SafeReadSignal()
    {
        try
        {
            return _machineSignalSource();
        }
        catch
        {
            return null;
        }
    }

    private string? ReadExisting()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            var file = File.ReadAllBytes(_filePath);
            if (file.Length == 0)
            {
                return null;
            }

            // A file that cannot be unprotected, for example one from another user, reads as
            // absent and is replaced by a new id.
            var material = _protector.Unprotect(file);
            if (material is null || material.Length == 0)
            {
                return null;
            }

            var value = Encoding.UTF8.GetString(material).Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }
        catch
        {
            return null;
        }
    }

    private void Write(string value)
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var encoded = Encoding.UTF8.GetBytes(value);
            File.WriteAllBytes(_filePath, _protector.Protect(encoded));
        }
        catch
        {
        }
    }
}
