using ServiceLib.Fennenor.Roads;
using ServiceLib.Common;

namespace ServiceLib.Fennenor.Account;

/// <summary>
/// The bytes, type and sides have already passed FennenorChatPictureRules.Check; the sides are the
/// header's, not yet confirmed by a decoder.
/// </summary>
public sealed record FennenorChatPicture(byte[] Bytes, string ContentType, int Width, int Height);

/// <summary>
/// Exactly one of Picture and Refusal is set: a picture with a null refusal, or a null picture with
/// a refusal code.
/// </summary>
public sealed record FennenorChatMediaResult<T>(T? Picture, string? Refusal) where T : class;

/// Why a picture was refused; it names what went wrong, never what is inside it.
public static class FennenorChatMediaRefusal
{
    public const string Off = "off";
    public const string Path = "path";
    public const string Network = "network";
    public const string Status = "status";
    public const string Answer = "answer";
    public const string Type = "type";
    public const string Size = "size";
    public const string Signature = "signature";
    public const string Dimensions = "dimensions";
    public const string Decode = "decode";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// Only a server-side or transport failure may pass on a later try; a wrong type, size or
    /// signature will be the same next time.
    /// </summary>
    public static bool MayRetry(string refusal) => refusal is Status or Network;
}

/// Raised by the platform decoder when what it decoded is not the picture the header declared.
public sealed class FennenorChatPictureMismatchException : Exception
{
    public FennenorChatPictureMismatchException()
        : base("the decoder's size differs from the header's")
    {
    }
}

/// Fetches the picture a message refers to and proves it is one. The manifest's promise is kept
/// here: only the declared type, only the size cap, only checked header bytes; the decoder is a
/// platform plug that is told the proven size and later says whether it agreed.
public sealed class FennenorChatMediaLoader
{
    /// <summary>
    /// Asked once per fetch; null means no road world is open yet, which is refused as Off rather
    /// than thrown.
    /// </summary>
    private readonly Func<HttpClient?> _client;
    /// <summary>
    /// One permit: pictures are fetched and decoded strictly one after another, in the order
    /// LoadAsync was called.
    /// </summary>
    private readonly SemaphoreSlim _oneAtATime = new(1, 1);

    public FennenorChatMediaLoader(Func<HttpClient?> client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public static FennenorChatMediaLoader ForProgram(
        FennenorTokenStore tokenStore,
        Func<CancellationToken, Task<string?>> reAuth) =>
        new(() =>
        {
            // Before any road world has opened there is nothing to fetch from.
            var world = FennenorRoadWorld.Current;
            return world is null ? null : FennenorRoadClient.PersonalAttachment(world, tokenStore, reAuth);
        });

    public Task<FennenorChatMediaResult<T>> LoadAsync<T>(
        string? mediaUrl,
        Func<FennenorChatPicture, T?> decode,
        CancellationToken ct)
        where T : class
    {
        // Only a URL that resolves and routes to the chat.media function is fetched; anything else
        // is refused before the queue is joined.
        if (!FennenorSupportChatSession.TryResolveMediaUrl(mediaUrl, out var url)
            || FennenorRoadFn.Of("GET", new Uri(url).AbsolutePath) != "chat.media")
        {
            return Task.FromResult(Refused<T>(FennenorChatMediaRefusal.Path));
        }

        // A chat drains in order and in full; so does its media. The wait starts at once, the
        // work does not leave the thread until its place in the queue has come, so nothing
        // behind it waits on it and nothing passes it.
        var turn = _oneAtATime.WaitAsync(ct);
        // The permit is released in LoadCoreAsync's finally, so every awaited turn is released
        // exactly once, on success, refusal or exception.
        return Task.Run(() => LoadCoreAsync(turn, url, decode, ct));
    }

    private async Task<FennenorChatMediaResult<T>> LoadCoreAsync<T>(
        Task turn,
        string url,
        Func<FennenorChatPicture, T?> decode,
        CancellationToken ct)
        where T : class
    {
        try
        {
            // A cancelled wait never took the permit, so it returns before the try whose finally
            // releases it.
            await turn.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return Refused<T>(FennenorChatMediaRefusal.Cancelled);
        }

        try
        {
            var fetched = await FetchAsync(url, ct).ConfigureAwait(false);
            if (fetched.Picture is null)
            {
                // FetchAsync always sets a refusal when it returns no picture.
                return Refused<T>(fetched.Refusal!);
            }

            return Decode(fetched.Picture, decode, ct);
        }
        finally
        {
            _oneAtATime.Release();
        }
    }

    private async Task<FennenorChatMediaResult<FennenorChatPicture>> FetchAsync(string url, CancellationToken ct)
    {
        try
        {
            // The client is disposed per fetch, so the factory must hand out a fresh one each
            // time.
            using var client = _client();
            if (client is null)
            {
                return Refused<FennenorChatPicture>(FennenorChatMediaRefusal.Off);
            }

            using var body = new MemoryStream();
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The body is streamed into the buffer with the size cap applied while reading; going
            // over surfaces as FennenorRoadBodyTooLargeException, handled below.
            FennenorRoadClient.StreamBodyTo(request, body, FennenorChatPictureRules.MaxBytes);
            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                var status = (int)response.StatusCode;
                // 401, 408, 429 and any 5xx may pass on retry and map to Status; other non-200
                // codes such as 404 are final and map to Answer.
                var transient = status >= 500 || status is 401 or 408 or 429;
                return Refused<FennenorChatPicture>(
                    transient ? FennenorChatMediaRefusal.Status : FennenorChatMediaRefusal.Answer);
            }

            // TryGetBuffer avoids copying the stream's buffer; the picture still gets its own
            // array in Check.
            var bytes = body.TryGetBuffer(out var buffer) ? buffer : new ArraySegment<byte>(body.ToArray());
            var picture = FennenorChatPictureRules.Check(
                response.Content.Headers.ContentType?.MediaType,
                bytes,
                out var refusal);
            return new FennenorChatMediaResult<FennenorChatPicture>(picture, refusal);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return Refused<FennenorChatPicture>(FennenorChatMediaRefusal.Cancelled);
        }
        catch (Exception ex)
        {
            // The URL never leaves the client; the exception type is all that does.
            var tooLarge = HasInner<FennenorRoadBodyTooLargeException>(ex);
            Logging.SaveLog("FennenorChatMedia load: " + (tooLarge
                ? "body over the limit"
                : ex.GetType().Name));
            return Refused<FennenorChatPicture>(tooLarge ? FennenorChatMediaRefusal.Size : FennenorChatMediaRefusal.Network);
        }
    }

    private static FennenorChatMediaResult<T> Decode<T>(
        FennenorChatPicture picture,
        Func<FennenorChatPicture, T?> decode,
        CancellationToken ct)
        where T : class
    {
        // Checked before decoding so a cancelled load never pays for the decode.
        if (ct.IsCancellationRequested)
        {
            return Refused<T>(FennenorChatMediaRefusal.Cancelled);
        }

        T? image;
        try
        {
            image = decode(picture);
        }
        catch (FennenorChatPictureMismatchException)
        {
            // The decoder reports disagreement with the header's size through this exception; it
            // is a Dimensions refusal, not a decode failure.
            return Refused<T>(FennenorChatMediaRefusal.Dimensions);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("FennenorChatMedia decode: " + ex.GetType().Name);
            return Refused<T>(FennenorChatMediaRefusal.Decode);
        }

        if (image is null)
        {
            return Refused<T>(FennenorChatMediaRefusal.Decode);
        }

        if (ct.IsCancellationRequested)
        {
            // A decoder that ignores the token still must not leak its bitmap.
            (image as IDisposable)?.Dispose();
            return Refused<T>(FennenorChatMediaRefusal.Cancelled);
        }

        return new FennenorChatMediaResult<T>(image, null);
    }

    private static FennenorChatMediaResult<T> Refused<T>(string refusal) where T : class =>
        new(null, refusal);

    private static bool HasInner<TException>(Exception ex) where TException : Exception
    {
        for (var e = ex; e is not null; e = e.InnerException)
        {
            if (e is TException)
            {
                return true;
            }
        }

        return false;
    }
}
