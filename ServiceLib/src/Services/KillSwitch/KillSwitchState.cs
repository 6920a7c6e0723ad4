using System.Text.Json;
using System.Text.Json.Serialization;
using ServiceLib.Common;

namespace ServiceLib.Services.KillSwitch;

/// <summary>
/// The persisted kill-switch intent (<c>killswitch.state.json</c> in the config folder).
/// <list type="bullet">
///   <item><b>ConnectedIntent</b> — the kill switch is engaged; the service must re-arm it on restart</item>
///   <item><b>ServerIps</b> — the server permits installed for the target node</item>
/// </list>
/// Writes go through a temp file + move so a torn write can only lose the latest intent, never
/// corrupt the reader's view.
/// </summary>
public sealed record KillSwitchState(
    bool Enabled,
    bool ConnectedIntent,
    IReadOnlyList<string> ServerIps,
    string UpdatedUtc)
{
    public const string FileName = "killswitch.state.json";

    /// <summary>
    /// Case-insensitive reading tolerates property names in either case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    public static string DefaultPath => Utils.GetConfigPath(FileName);

    public static KillSwitchState? Load() => Load(DefaultPath);

    public void SaveAtomic() => SaveAtomic(DefaultPath);

    public static void Clear() => Clear(DefaultPath);

    /// <summary>Reads the persisted intent, or null when the file is absent or unreadable.</summary>
    public static KillSwitchState? Load(string path)
    {
        try
        {
            // A missing file, an empty path and a blank file all mean "no intent" (null), the same
            // as a corrupt file.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }

            var text = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Any other exception type is not caught here and reaches the caller.
            return JsonSerializer.Deserialize<KillSwitchState>(text, JsonOpts);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException
                                    or ArgumentException or NotSupportedException)
        {
            // Corrupt/locked file: treat as unknown.
            return null;
        }
    }

    /// <summary>Writes atomically (temp file + overwrite-move) so a concurrent reader never sees a
    /// half-written file. IOException/UnauthorizedAccessException propagate to the caller.</summary>
    public void SaveAtomic(string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // A unique temp name per write keeps concurrent writers from sharing one temp file. A
        // write that fails before the move can leave that temp file behind.
        var tmp = $"{path}.tmp-{Guid.NewGuid():N}";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOpts));
        // The overwriting move swaps in the complete file in one step, so readers see either the
        // old content or the new, never a partial file.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Removes the file; a missing file is a no-op, an unremovable file is ignored.</summary>
    public static void Clear(string path)
    {
        try
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                // Delete failures are swallowed, so a caller cannot tell whether the file is gone.
                File.Delete(path);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Ignored — deletion is re-attempted by the next disengage.
        }
    }
}
