using System.Globalization;
using ServiceLib.Fennenor.Account.Models;

namespace ServiceLib.Fennenor.Account;

/// <summary>
/// Журнал номеров эффектов в памяти.
/// </summary>
public sealed class FennenorMemoryShownEffects : IFennenorShownEffects
{
    /// <summary>
    /// One lock guards the set, because HashSet is not safe for concurrent readers and writers.
    /// </summary>
    private readonly object _gate = new();
    private readonly HashSet<long> _ids = [];

    public bool Contains(long id)
    {
        lock (_gate)
        {
            return _ids.Contains(id);
        }
    }

    public void Add(IEnumerable<long> ids)
    {
        lock (_gate)
        {
            foreach (var id in ids)
            {
                _ids.Add(id);
            }
        }
    }
}

/// <summary>
/// Файловая реализация журнала эффектов. Файл
/// <c>{configDir}/support_fx_shown.txt</c> — номера через запятую, последние 64.
/// </summary>
public sealed class FennenorFileShownEffects : IFennenorShownEffects
{
    public const string FileName = "support_fx_shown.txt";
    public const int Keep = 64;

    private readonly string _path;
    private readonly object _gate = new();

    public FennenorFileShownEffects(string configDir)
    {
        _path = Path.Combine(configDir, FileName);
    }

    /// <summary>
    /// Every check rereads the file, so ids written by another instance over the same config
    /// directory are seen, at the cost of one disk read per call.
    /// </summary>
    public bool Contains(long id)
    {
        lock (_gate)
        {
            return Read().Contains(id);
        }
    }

    public void Add(IEnumerable<long> ids)
    {
        // The input is materialised once, so a lazy sequence is enumerated a single time, outside
        // the lock, and an empty batch never touches the file.
        var incoming = ids.ToList();
        if (incoming.Count == 0)
        {
            return;
        }

        lock (_gate)
        {
            // Distinct keeps the first occurrence, so an id already on disk holds its older
            // position and a repeated id is not moved to the end.
            var merged = Read().Concat(incoming).Distinct().ToList();
            if (merged.Count > Keep)
            {
                // Only the newest 64 ids are kept: with 70 merged ids the first 6 are dropped. A
                // trimmed id counts as not shown again.
                merged = merged.Skip(merged.Count - Keep).ToList();
            }

            try
            {
                // A failed write is logged and swallowed, so the effect can be picked again later
                // rather than the chat failing.
                File.WriteAllText(_path, string.Join(",", merged.Select(i =>
                    i.ToString(CultureInfo.InvariantCulture))));
            }
            catch (Exception ex)
            {
                Common.Logging.SaveLog("FennenorSupport effects store write", ex);
            }
        }
    }

    private List<long> Read()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return [];
            }

            // Entries that do not parse turn into 0 and are filtered out along with negatives, so
            // a damaged file loses only those entries.
            return File.ReadAllText(_path)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0L)
                .Where(v => v > 0)
                .ToList();
        }
        catch (Exception ex)
        {
            Common.Logging.SaveLog("FennenorSupport effects store read", ex);
            return [];
        }
    }
}

/// <summary>
/// Выбор одного эффекта для проигрыша из доставленных в чат: kind из <see cref="Kinds"/>,
/// номер ещё не показан, из подходящих — с наибольшим номером.
/// </summary>
public static class FennenorSupportEffects
{
    /// <summary>Поддерживаемые виды эффектов.</summary>
    public static readonly IReadOnlyList<string> Kinds =
    [
        "cam_k1", "cam_k2", "cam_k3", "cam_a1", "cam_a2",
        "edge_kA", "edge_kB", "edge_kC", "edge_aA", "edge_aB"
    ];

    /// <summary>
    /// Эффект из <paramref name="delivered"/> с kind'ом из <see cref="Kinds"/>, ещё не показанным
    /// номером и наибольшим Id; нет такого → null.
    /// </summary>
    public static FennenorSupportEffectPlay? Pick(
        IReadOnlyList<SupportEffect>? delivered, IFennenorShownEffects shown)
    {
        if (delivered == null || delivered.Count == 0)
        {
            return null;
        }

        // Ids of 0 or less never play. Of the eligible effects only the one with the largest id is
        // returned; the others stay unshown and can be picked on a later call.
        var pick = delivered
            .Where(e => e.Id > 0
                && !shown.Contains(e.Id)
                && Kinds.Contains(e.Kind))
            .OrderByDescending(e => e.Id) // самый свежий номер первым
            .FirstOrDefault();
        return pick != null ? new FennenorSupportEffectPlay(pick.Id, pick.Kind) : null;
    }
}
