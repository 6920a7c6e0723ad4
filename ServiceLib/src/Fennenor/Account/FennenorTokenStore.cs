using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLib.Fennenor.Account;

/// <summary>
/// Потокобезопасное хранилище Bearer JWT на диске в зашифрованном виде
/// (через <see cref="IFennenorSecretProtector"/>). Токен читается с диска один раз и кэшируется,
/// <see cref="ClearTokenAsync"/> удаляет файл.
/// </summary>
public sealed class FennenorTokenStore
{
    private const string FileName = "fennenor_jwt.bin";

    private readonly string _filePath;
    private readonly IFennenorSecretProtector _protector;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private string? _cached;
    private bool _loaded;

    public FennenorTokenStore(string configDir, IFennenorSecretProtector? protector = null)
    {
        _filePath = Path.Combine(configDir, FileName);
        _protector = protector ?? FennenorSecretProtector.Instance;
    }

    /// <summary>
    /// Текущий токен (ленивый кэш на процесс). Null — нет файла, файл пуст
    /// или не расшифровывается.
    /// </summary>
    public async Task<string?> GetTokenAsync()
    {
        // The semaphore serialises the first disk read with saves and clears, so no caller sees a
        // cached value that a concurrent save is overwriting.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_loaded)
            {
                return _cached;
            }

            // The result is cached even when it is null, so a missing or unreadable file is read
            // only once per process, and a file written later by another process goes unseen.
            _cached = ReadFromDisk();
            _loaded = true;
            return _cached;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Сохраняет новый токен в зашифрованном виде или очищает хранилище (null/пусто).
    /// </summary>
    public async Task SaveTokenAsync(string? token)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Null or empty means logout: the file is removed and the cache is pinned to null
            // without a later disk read.
            if (string.IsNullOrEmpty(token))
            {
                ClearOnDisk();
                _cached = null;
                _loaded = true;
                return;
            }

            // The cache is updated only after the write succeeds; if the write throws, the
            // exception propagates and the cached token stays as it was.
            WriteToDisk(token);
            _cached = token;
            _loaded = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ClearTokenAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            ClearOnDisk();
            _cached = null;
            _loaded = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private string? ReadFromDisk()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            var raw = File.ReadAllBytes(_filePath);
            if (raw.Length == 0)
            {
                return null;
            }

            var plain = _protector.Unprotect(raw);
            // A protector that cannot decrypt, for example data from another user or machine,
            // yields no token instead of an error.
            if (plain == null || plain.Length == 0)
            {
                return null; // не расшифровался — считаем, что токена нет
            }

            // Whitespace around the token is trimmed, and a token that is only whitespace counts
            // as absent.
            var token = Encoding.UTF8.GetString(plain).Trim();
            return string.IsNullOrEmpty(token) ? null : token;
        }
        catch
        {
            // Файл повреждён или недоступен — токена нет.
            return null;
        }
    }

    private void WriteToDisk(string token)
    {
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        File.WriteAllBytes(_filePath, _protector.Protect(Encoding.UTF8.GetBytes(token)));
    }

    private void ClearOnDisk()
    {
        try
        {
            // A failed delete is ignored, but the callers still set the cache to null, so this
            // process acts as logged out while the file may stay on disk.
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
            }
        }
        catch
        {
            // Файл недоступен — удаление пропускается.
        }
    }
}
