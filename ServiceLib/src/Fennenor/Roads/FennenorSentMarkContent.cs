using System.Net;
using System.Net.Http;

namespace ServiceLib.Fennenor.Roads;

/// <summary>
/// Wraps a request body and records whether sending it began: until <see cref="Started"/> turns true
/// no byte of the body has been handed to the connection.
/// </summary>
public sealed class FennenorSentMarkContent : HttpContent
{
    private volatile bool _started;

    public FennenorSentMarkContent(HttpContent inner)
    {
        Inner = inner ?? throw new ArgumentNullException(nameof(inner));
        foreach (var header in inner.Headers)
            Headers.TryAddWithoutValidation(header.Key, header.Value);
    }

    public HttpContent Inner { get; }

    /// <summary>True once the connection began to write the body.</summary>
    public bool Started => _started;

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        => SerializeToStreamAsync(stream, context, CancellationToken.None);

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        _started = true;
        await Inner.CopyToAsync(stream, context, cancellationToken).ConfigureAwait(false);
    }

    protected override bool TryComputeLength(out long length)
    {
        var declared = Inner.Headers.ContentLength;
        length = declared ?? 0;
        return declared is not null;
    }
}

/// <summary>No road carried the request: nothing of it reached a server.</summary>
public sealed class FennenorRoadNotSentException(string message, Exception? inner = null)
    : HttpRequestException(message, inner);

/// <summary>The disk file behind the note cache.</summary>
public interface IFennenorNoteCacheFile
{
    string? ReadText();
    void WriteTextAtomic(string text);
}

/// <summary>Asks the note fetch for a pass out of turn (the roads in hand stopped answering).</summary>
public interface IFennenorNoteRefresh
{
    void RequestRefresh();
}
