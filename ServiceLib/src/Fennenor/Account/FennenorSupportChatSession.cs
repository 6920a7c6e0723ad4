/*
 * Keeps one support chat's state behind a lock and publishes every new snapshot through
 * StateChanged. LoadMessagesAsync fetches the first page, LoadHistoryAsync prepends older pages by
 * beforeId, and PollOnceAsync appends newer ones by afterId, dropping ids already present. Sends
 * and quick replies append the messages the server echoes back. Each page from
 * SupportMessagesAsync goes through NoteTrust, which folds its trust and decides flags into
 * session-wide values that LinkToOpen uses, and its effects go through TakeEffects. Static helpers
 * format times, check media URLs against the HTTPS media host, and split text into URL and plain
 * pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ServiceLib.Fennenor.Account.Models;
using ServiceLib.Fennenor.Freshness;
using ServiceLib.Fennenor.Roads;
using ServiceLib.Fennenor.Journal;
using System.Text.RegularExpressions;
using ServiceLib.Common;
namespace ServiceLib.Fennenor.Account;

public sealed class FennenorSupportChatSession
{
    /// <summary>
    /// Each entry pairs an id, of the kind QuickReplyAsync takes as questionId, with the text shown
    /// for it.
    /// </summary>
    public static readonly IReadOnlyList<(string id, string label)> QuickReplyOptions = new List<(string, string)>
    {
        ("vpn_not_working", "🔧  Не работает VPN"),
        ("second_device",   "💻  Второе устройство"),
        ("trial",           "🎁  Пробный период"),
        ("operator",        "👤  Помощь оператора"),
    }.AsReadOnly();

    private static readonly Regex UrlRegex = new(@"https?://[^\s<>""')\]]+", RegexOptions.Compiled);

    /// <summary>
    /// TryResolveMediaUrl resolves relative media paths against this base.
    /// </summary>
    public static readonly string MediaBaseUrl = "https://" + FennenorBaked.MediaHost;

    /// <summary>
    /// TryResolveMediaUrl requires the resolved host to equal this value, compared
    /// case-insensitively.
    /// </summary>
    private static readonly string MediaHost = FennenorBaked.MediaHost;

    /// <summary>
    /// 4000 ms, that is four seconds between polls.
    /// </summary>
    public const int PollIntervalMs = 4000;

    private readonly FennenorApiClient _api;
    private readonly IFennenorShownEffects _shownEffects;
    /// <summary>
    /// Guards _state, _linkTrust and _linkDecides.
    /// </summary>
    private readonly object _gate = new();
    private FennenorSupportChatState _state = FennenorSupportChatState.Initial;
    private int _pollInFlight; // 0/1 via Interlocked — single-flight, no locks held across the await
    /// <summary>
    /// Called on every use, so switching roads on or off takes effect without building a new
    /// session.
    /// </summary>
    private readonly Func<bool> _useRoads;
    // HTTP bytes by URL; only the UI thread builds bitmaps from them.
    private readonly FennenorChatMediaLoader? _media;

    // Worst trust/liveness across every page this chat has seen.
    private FennenorRoadTrust _linkTrust = FennenorRoadTrust.Fresh;
    /// <summary>
    /// Starts true and is only ever ANDed, so once a page reports false it stays false for the
    /// session.
    /// </summary>
    private bool _linkDecides = true;

    public FennenorSupportChatSession(FennenorApiClient api, IFennenorShownEffects? shownEffects = null,
        Func<bool>? useRoads = null, FennenorChatMediaLoader? media = null)
    {
        _api = api;
        // With no delegate given, the roads switch is read from FennenorRoadWorld.IsOn on each
        // call.
        _useRoads = useRoads ?? (() => FennenorRoadWorld.IsOn);
        _shownEffects = shownEffects ?? new FennenorMemoryShownEffects();
        _media = media;
    }

    /// A 401 while loading a picture re-authenticates through the same token store and device id.
    public static FennenorSupportChatSession CreateDefault(string configDir, IFennenorShownEffects? shownEffects = null)
    {
        var deviceId = new FennenorDeviceId(configDir, null, null);
        var store = new FennenorTokenStore(configDir, null);
        // The api, the media loader's store and the re-auth delegate all share one token store and
        // one device id.
        var api = FennenorApiClient.CreateDefault(store, deviceId);
        return new FennenorSupportChatSession(api, shownEffects, media: FennenorChatMediaLoader.ForProgram(
            store, reAuth: ct => api.ReAuthAsync(store, deviceId, ct)));
    }

    public FennenorSupportChatState State
    {
        get { lock (_gate) return _state; }
    }

    public event Action<FennenorSupportChatState>? StateChanged;

    /// <summary>
    /// mutate runs under the lock, so it always sees the latest state even if another call updated
    /// it while this one was awaiting. The event fires after the lock is released, so handlers
    /// never run while the lock is held.
    /// </summary>
    private void Update(Func<FennenorSupportChatState, FennenorSupportChatState> mutate)
    {
        FennenorSupportChatState snapshot;
        lock (_gate)
        {
            snapshot = mutate(_state);
            _state = snapshot;
        }
        StateChanged?.Invoke(snapshot);
    }

    public async Task LoadMessagesAsync(CancellationToken ct = default)
    {
        // Once messages exist, a reload becomes an afterId poll, so the list and history flags are
        // kept.
        if (State.Messages.Count > 0)
        {
            await PollOnceAsync(ct).ConfigureAwait(false);
            return;
        }

        Update(s => s with { IsLoading = true });
        try
        {
            var response = await _api.SupportMessagesAsync(ct: ct).ConfigureAwait(false);
            NoteTrust(response);
            // A null response becomes an empty list with HasMoreHistory false.
            var messages = response?.Messages ?? new List<SupportMessage>();
            Update(s => s with
            {
                Messages = messages,
                IsLoading = false,
                HasMoreHistory = response?.HasMore ?? false,
                Error = null,
                ShowTelegramFallback = false,
            });
            TakeEffects(response?.Effects);
        }
        catch (Exception ex)
        {
            // The chat never keeps a dead window: the failure screen carries a
            // Telegram route (the panel's structural recovery channel).
            Logging.SaveLog("FennenorSupport loadMessages", ex);
            Update(s => s with { IsLoading = false, Error = ex.Message, ShowTelegramFallback = true });
        }
    }

    public async Task LoadHistoryAsync(CancellationToken ct = default)
    {
        var snapshot = State;
        // Without messages there is no oldest id to page back from.
        if (snapshot.IsLoadingHistory || !snapshot.HasMoreHistory || snapshot.Messages.Count == 0)
        {
            return;
        }

        // Index 0 is the oldest because history is prepended and polls append. With ids 50..60
        // loaded and 40..49 returned, the list becomes 40..60.
        var oldestId = snapshot.Messages[0].Id;
        Update(s => s with { IsLoadingHistory = true });
        try
        {
            var response = await _api.SupportMessagesAsync(beforeId: oldestId, ct: ct).ConfigureAwait(false);
            NoteTrust(response);
            var older = response?.Messages ?? new List<SupportMessage>();
            Update(s => s with
            {
                Messages = older.Concat(s.Messages).ToList(),
                IsLoadingHistory = false,
                HasMoreHistory = response?.HasMore ?? false,
            });
        }
        catch (Exception ex)
        {
            Logging.SaveLog("FennenorSupport loadHistory", ex);
            // HasMoreHistory is left as it was and no Error is set, so a later call can simply
            // retry.
            Update(s => s with { IsLoadingHistory = false });
        }
    }

    public async Task SendAsync(string text, CancellationToken ct = default)
    {
        // Blank text is ignored, and other text is trimmed before sending.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        Update(s => s with { IsSending = true });
        try
        {
            var response = await _api.SendSupportMessageAsync(new SendSupportMessageRequest(text.Trim()), ct)
                .ConfigureAwait(false);
            var echo = response?.Message;
            if (echo != null)
            {
                // The echo is appended without a duplicate check. The next poll asks after the
                // largest id, which now includes the echo, and also drops any id already present.
                Update(s => s with { Messages = s.Messages.Append(echo).ToList(), IsSending = false });
            }
            else
            {
                // If a poll is already in flight this call returns at once, and the sent message
                // appears on a later tick.
                await PollOnceAsync(ct).ConfigureAwait(false);
                Update(s => s with { IsSending = false });
            }
            // This success entry is written only when no exception was thrown.
            FennenorUiJournal.Ui("chat", "chat_sent");
        }
        catch (Exception ex)
        {
            Logging.SaveLog("FennenorSupport send", ex);
            Update(s => s with { IsSending = false, Error = ex.Message });
            FennenorUiJournal.Ui("chat", "chat:failed");
        }
    }

    public async Task QuickReplyAsync(string questionId, CancellationToken ct = default)
    {
        Update(s => s with { IsSendingQuickReply = true });
        try
        {
            var response = await _api.SupportQuickReplyAsync(new QuickReplyRequest(questionId), ct)
                .ConfigureAwait(false);
            var added = new List<SupportMessage>();
            var client = response?.ClientMessage;
            if (client != null) added.Add(client);
            var support = response?.ResponseMessage;
            if (support != null) added.Add(support);
            // The client's message goes before the support reply. If neither came back, only the
            // flag is cleared.
            Update(s => added.Count > 0
                ? s with { Messages = s.Messages.Concat(added).ToList(), IsSendingQuickReply = false }
                : s with { IsSendingQuickReply = false });
        }
        catch (Exception ex)
        {
            Logging.SaveLog("FennenorSupport quickReply", ex);
            Update(s => s with { IsSendingQuickReply = false, Error = ex.Message });
        }
    }

    // Read receipt; **best-effort and non-modal** (panel).
    public async Task MarkReadAsync(CancellationToken ct = default)
    {
        try
        {
            // A failure is only logged and never reaches the state.
            await _api.SupportMarkReadAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("FennenorSupport markRead", ex);
        }
    }

    // MARK: polling (single-flight; no beforeId)

    public async Task PollOnceAsync(CancellationToken ct = default)
    {
        // Sets the flag to 1 only if it was 0. A second caller returns at once instead of waiting
        // for the first.
        if (Interlocked.CompareExchange(ref _pollInFlight, 1, 0) != 0)
        {
            return; // a poll is already in flight
        }
        try
        {
            var current = State.Messages;
            // The largest id is used, so ordering does not matter. With no messages, afterId is
            // null.
            var afterId = current.Count > 0 ? current.Max(m => m.Id) : (long?)null;
            var response = await _api.SupportMessagesAsync(afterId: afterId, ct: ct).ConfigureAwait(false);
            NoteTrust(response);
            if (response?.Messages is { Count: > 0 } incoming)
            {
                Update(s =>
                {
                    // The duplicate check runs against the state at apply time, because a send may
                    // have appended messages during the await. Loaded {1,2,3} and incoming {3,4}
                    // append only 4.
                    var existing = s.Messages.Select(m => m.Id).ToHashSet();
                    var fresh = incoming.Where(m => !existing.Contains(m.Id)).ToList();
                    return fresh.Count > 0
                        ? s with { Messages = s.Messages.Concat(fresh).ToList() }
                        : s;
                });
            }
            // Effects are taken even when the page carried no new messages.
            TakeEffects(response?.Effects);
        }
        catch
        {
            // best-effort poll; the next tick retries (no error surface)
        }
        finally
        {
            // Reset in finally, so a failed or cancelled poll does not block later ones.
            Interlocked.Exchange(ref _pollInFlight, 0);
        }
    }

    private void TakeEffects(IReadOnlyList<SupportEffect>? effects)
    {
        if (effects is not { Count: > 0 })
        {
            return;
        }

        // Best effect shows; ALL are remembered — a replay never lands later.
        var pick = FennenorSupportEffects.Pick(effects, _shownEffects);
        _shownEffects.Add(effects.Select(e => e.Id).Where(id => id > 0));
        if (pick != null)
        {
            // The pick replaces any effect already being shown.
            Update(s => s with { Effect = pick });
        }
    }

    public void EffectFinished(long id)
    {
        var current = State.Effect;
        // A finish for an effect that is no longer current, such as id 5 arriving while 7 is
        // showing, is ignored.
        if (current == null || current.Id != id)
        {
            return;
        }
        Update(s =>
        {
            var e = s.Effect;
            // Rechecked inside Update because the effect may have changed since the read above.
            return e != null && e.Id == id ? s with { Effect = null } : s;
        });
    }

    /// «Свернуть»: cut the current effect; what already played stays played.
    public void StopEffect()
    {
        if (State.Effect == null)
        {
            return;
        }
        // Rechecked under the lock for the same reason as in EffectFinished.
        Update(s => s.Effect != null ? s with { Effect = null } : s);
    }

    // MARK: pure formatting helpers

    public static string FormatMessageTime(string iso)
    {
        try
        {
            // Returns the five characters at index 11, which is "hh:mm" for a string shaped like
            // "YYYY-MM-DDThh:mm:ss". No time-zone conversion is done. A null argument throws
            // inside the try, so it also yields "".
            if (iso.Length >= 16 && iso.Contains('T'))
            {
                return iso.Substring(11, 5);
            }
            return "";
        }
        catch
        {
            return "";
        }
    }

    public static bool TryResolveMediaUrl(string? mediaUrl, out string absoluteUrl)
    {
        absoluteUrl = string.Empty;
        // Reject protocol-relative "//host/path" from a crafted response: that would redirect
        // the picture request off the media host while the gate only sees the path.
        if (string.IsNullOrEmpty(mediaUrl) || mediaUrl[0] != '/' || mediaUrl.StartsWith("//", StringComparison.Ordinal))
        {
            return false;
        }
        // The path is resolved against MediaBaseUrl, so "/m/a.png" becomes that base followed by
        // "/m/a.png".
        if (!Uri.TryCreate(new Uri(MediaBaseUrl), mediaUrl, out var uri))
        {
            return false;
        }
        // Scheme, host and user info are checked again on the resolved URI, not on the input
        // string.
        if (uri.Scheme != Uri.UriSchemeHttps
            || !string.Equals(uri.Host, MediaHost, StringComparison.OrdinalIgnoreCase)
            || uri.UserInfo.Length > 0)
        {
            return false; // fixed least-privilege gate: https media host only
        }
        absoluteUrl = uri.AbsoluteUri;
        return true;
    }

    public static bool IsPicture(SupportMessage msg)
    {
        var mt = msg.MediaType;
        // The comparison is case-sensitive: "image" and "image/png" pass, but "Image/png" does
        // not.
        return mt != null && (mt == "image" || mt.StartsWith("image/", StringComparison.Ordinal));
    }

    // Window pictures need a media loader and roads switched on.
    public bool ShowsPictureInWindow(SupportMessage msg) => _media is not null && _useRoads() && IsPicture(msg);

    public Task<FennenorChatMediaResult<T>> LoadPictureAsync<T>(SupportMessage msg, Func<FennenorChatPicture, T> decode, CancellationToken ct = default) where T : class
    {
        if (!ShowsPictureInWindow(msg))
        {
            // ShowsPictureInWindow has already checked _media for null, so the later dereference
            // relies on that test.
            return Task.FromResult(new FennenorChatMediaResult<T>(null, FennenorChatMediaRefusal.Off));
        }
        return _media!.LoadAsync(msg.MediaUrl, decode, ct);
    }

    public static bool IsSafeInlineUrl(string? url) => FennenorPurchaseService.IsSafeConfirmationUrl(url);

    public string? LinkToOpen(string? url)
    {
        // Off: only a safe confirmation URL stays reachable.
        if (!_useRoads())
        {
            return IsSafeInlineUrl(url) ? url : null;
        }
        // With roads on, the decision uses the session-wide trust and decides values rather than
        // those of a single page.
        return FennenorPaymentUrlRule.ToOpen(url, FennenorPaymentUrlRule.ProfileHosts, LinkTrust, useRoads: true, LinkDecides);
    }

    // Worst-case aggregation across pages: one degraded page closes links opened across
    // the whole chat session; decides only stays true while every page decided.
    public FennenorRoadTrust LinkTrust { get { lock (_gate) return _linkTrust; } }
    public bool LinkDecides { get { lock (_gate) return _linkDecides; } }

    private void NoteTrust(SupportMessagesResponse? page)
    {
        // A null response leaves both aggregates unchanged.
        if (page == null)
        {
            return;
        }

        lock (_gate)
        {
            // While the aggregate is still Fresh, the page's trust is taken as is. After that,
            // each page is combined with it through FennenorRoadIdentity.Worse.
            _linkTrust = _linkTrust == FennenorRoadTrust.Fresh
                ? page.Trust : FennenorRoadIdentity.Worse(_linkTrust, page.Trust);
            _linkDecides &= page.Decides;
        }
    }

    public static IReadOnlyList<(string text, bool isUrl)> SplitTextUrls(string text)
    {
        var pieces = new List<(string, bool)>();
        var cursor = 0;
        foreach (Match match in UrlRegex.Matches(text))
        {
            if (match.Index > cursor)
            {
                pieces.Add((text.Substring(cursor, match.Index - cursor), false));
            }
            pieces.Add((match.Value, true));
            cursor = match.Index + match.Length;
        }
        if (cursor < text.Length)
        {
            pieces.Add((text.Substring(cursor), false));
        }
        if (pieces.Count == 0)
        {
            // Only empty text reaches this branch, and it returns one empty plain piece.
            pieces.Add((text, false));
        }
        return pieces;
    }
}
