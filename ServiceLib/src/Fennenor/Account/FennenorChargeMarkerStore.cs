using System.Globalization;

namespace ServiceLib.Fennenor.Account;

/// <summary>
/// Charges sent to a saved card whose outcome is not known yet, by key ("plan", "slots").
/// While a marker is fresh no second charge of that kind is sent, so nobody pays twice.
/// </summary>
public abstract class FennenorChargeMarkerStore
{
    /// <summary>How long an unconfirmed charge blocks the next one: the payment wait window.</summary>
    public static readonly TimeSpan Lifetime = Payment.FennenorPaymentWaitPolicy.WaitWindow;

    /// <summary>When the charge under <paramref name="key"/> was sent, or null.</summary>
    public abstract DateTimeOffset? Read(string key);

    public abstract void Write(string key, DateTimeOffset sentAt);

    public abstract void Clear(string key);

    /// <summary>Whether a charge under <paramref name="key"/> is still unconfirmed.</summary>
    public bool IsBlocking(string key, DateTimeOffset now) =>
        Read(key) is { } at && now - at < Lifetime && at <= now + Lifetime;
}

/// <summary>Markers kept as lines "key=unix ms" in <c>{configDir}/fennenor_charge_markers.txt</c>, so a restart keeps them.</summary>
public sealed class FennenorFileChargeMarkerStore : FennenorChargeMarkerStore
{
    public const string FileName = "fennenor_charge_markers.txt";

    private readonly string _path;
    private readonly object _gate = new();

    public FennenorFileChargeMarkerStore(string configDir)
    {
        _path = Path.Combine(configDir, FileName);
    }

    public override DateTimeOffset? Read(string key)
    {
        lock (_gate)
        {
            return Load().TryGetValue(key, out var ms) ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null;
        }
    }

    public override void Write(string key, DateTimeOffset sentAt)
    {
        lock (_gate)
        {
            var all = Load();
            all[key] = sentAt.ToUnixTimeMilliseconds();
            Save(all);
        }
    }

    public override void Clear(string key)
    {
        lock (_gate)
        {
            var all = Load();
            if (all.Remove(key))
            {
                Save(all);
            }
        }
    }

    private Dictionary<string, long> Load()
    {
        var all = new Dictionary<string, long>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(_path))
            {
                return all;
            }

            foreach (var line in File.ReadAllLines(_path))
            {
                var eq = line.IndexOf('=');
                if (eq > 0 && long.TryParse(line[(eq + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms)
                    && ms > 0 && ms < 253402300799999)
                {
                    all[line[..eq]] = ms;
                }
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Fennenor charge markers read", ex);
        }

        return all;
    }

    private void Save(Dictionary<string, long> all)
    {
        // Written whole and replaced, so a crash never leaves half a file.
        var tmp = _path + ".tmp";
        File.WriteAllLines(tmp, all.Select(kv => kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture)));
        File.Move(tmp, _path, overwrite: true);
    }
}
