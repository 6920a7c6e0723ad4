using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ServiceLib.Fennenor.Account;

namespace ServiceLib.Fennenor.News;

/// <summary>One news item; an important one is shown once as a modal.</summary>
public sealed record NewsItem
{
    [JsonPropertyName("id")]
    public long Id { get; init; }

    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;

    [JsonPropertyName("body")]
    public string Body { get; init; } = string.Empty;

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; init; } = string.Empty;

    [JsonPropertyName("important")]
    [JsonConverter(typeof(FlexBooleanConverter))]
    public bool Important { get; init; }
}

/// <summary>GET /api/web/news.</summary>
public sealed record NewsResponse
{
    [JsonPropertyName("items")]
    public List<NewsItem> Items { get; init; } = new();
}

/// <summary>The news as the shell shows them: newest first, how many are unread, and the last load error.</summary>
public sealed record FennenorNewsState(IReadOnlyList<NewsItem> Items, bool IsLoading, int UnreadCount, string? Error)
{
    public static readonly FennenorNewsState Initial = new([], false, 0, null);
}

/// <summary>
/// Which news were read and which important ones were shown, kept in
/// <c>{configDir}/fennenor_news_marks.json</c> so a restart does not show them again.
/// </summary>
public sealed class FennenorFileNewsMarks
{
    public const string FileName = "fennenor_news_marks.json";

    private readonly string _path;
    private readonly object _gate = new();

    public FennenorFileNewsMarks(string configDir)
    {
        _path = Path.Combine(configDir, FileName);
    }

    public bool IsRead(long id)
    {
        lock (_gate)
        {
            return Load().Read.Contains(id);
        }
    }

    public bool IsShown(long id)
    {
        lock (_gate)
        {
            return Load().Shown.Contains(id);
        }
    }

    public void MarkRead(IEnumerable<long> ids)
    {
        lock (_gate)
        {
            var marks = Load();
            marks.Read.UnionWith(ids);
            Save(marks);
        }
    }

    public void MarkShown(long id)
    {
        lock (_gate)
        {
            var marks = Load();
            if (marks.Shown.Add(id))
            {
                Save(marks);
            }
        }
    }

    private sealed class Marks
    {
        [JsonPropertyName("read")]
        public HashSet<long> Read { get; set; } = [];

        [JsonPropertyName("shown")]
        public HashSet<long> Shown { get; set; } = [];
    }

    private Marks Load()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<Marks>(File.ReadAllText(_path)) ?? new Marks()
                : new Marks();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("FennenorFileNewsMarks read", ex);
            return new Marks();
        }
    }

    private void Save(Marks marks)
    {
        try
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(marks));
        }
        catch (Exception ex)
        {
            Logging.SaveLog("FennenorFileNewsMarks write", ex);
        }
    }
}

/// <summary>Loads the news, counts the unread ones and hands out each important item until it was shown.</summary>
public sealed class FennenorNewsService
{
    private readonly Func<CancellationToken, Task<NewsResponse?>> _loader;
    private readonly FennenorFileNewsMarks _marks;
    private readonly Action<Exception> _onError;
    private readonly object _gate = new();
    private FennenorNewsState _state = FennenorNewsState.Initial;

    public FennenorNewsService(Func<CancellationToken, Task<NewsResponse?>> loader, FennenorFileNewsMarks marks,
        Action<Exception>? onError)
    {
        _loader = loader;
        _marks = marks;
        _onError = onError ?? (ex => Logging.SaveLog("FennenorNewsService load", ex));
    }

    public event Action<FennenorNewsState>? StateChanged;

    public FennenorNewsState State
    {
        get { lock (_gate) return _state; }
    }

    public async Task LoadAsync(CancellationToken ct)
    {
        Update(s => s with { IsLoading = true });
        try
        {
            var resp = await _loader(ct).ConfigureAwait(false);
            if (resp is null)
            {
                Update(s => s with { IsLoading = false, Error = "Не удалось загрузить новости" });
                return;
            }

            var items = resp.Items
                .OrderByDescending(i => FennenorSubscriptionMath.ParseFlexibleUtc(i.CreatedAt) ?? DateTimeOffset.MinValue)
                .ThenByDescending(i => i.Id)
                .ToList();
            var unread = items.Count(i => !_marks.IsRead(i.Id));
            Update(_ => new FennenorNewsState(items, false, unread, null));
        }
        catch (Exception ex)
        {
            _onError(ex);
            Update(s => s with { IsLoading = false, Error = "Не удалось загрузить новости" });
        }
    }

    /// <summary>Important items not shown yet, newest first.</summary>
    public IReadOnlyList<NewsItem> UnshownImportant() =>
        State.Items.Where(i => i.Important && !_marks.IsShown(i.Id)).ToList();

    public void MarkImportantShown(long id) => _marks.MarkShown(id);

    /// <summary>The news screen was seen: everything loaded counts as read.</summary>
    public void MarkAllRead()
    {
        _marks.MarkRead(State.Items.Select(i => i.Id));
        Update(s => s with { UnreadCount = 0 });
    }

    private void Update(Func<FennenorNewsState, FennenorNewsState> mutate)
    {
        FennenorNewsState snapshot;
        lock (_gate)
        {
            snapshot = mutate(_state);
            _state = snapshot;
        }

        StateChanged?.Invoke(snapshot);
    }
}

/// <summary>Links in news text: where they are, and which ones may be opened.</summary>
public static class FennenorNewsLinks
{
    private static readonly Regex UrlRegex = new(@"https?://[^\s<>""')\]]+", RegexOptions.Compiled);

    /// <summary>Link ranges in text order; trailing sentence punctuation stays outside the link.</summary>
    public static IReadOnlyList<(int Start, int End, string Url)> Find(string? text)
    {
        var found = new List<(int, int, string)>();
        if (string.IsNullOrEmpty(text))
        {
            return found;
        }

        foreach (Match m in UrlRegex.Matches(text))
        {
            var url = m.Value.TrimEnd('.', ',', ';', ':', '!', '?');
            found.Add((m.Index, m.Index + url.Length, url));
        }

        return found;
    }

    /// <summary>Only an absolute https link without user info is opened.</summary>
    public static bool IsOpenable(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 && uri.Host.Length > 0;
}
