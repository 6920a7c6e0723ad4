namespace ServiceLib.Fennenor.Roads;

/// <summary>
/// The book for one profile, and the source of the note it was taken from.
/// </summary>
public sealed record FennenorRoadBookState(FennenorRoadBook Book, FennenorNoteSource? Source);

/// <summary>
/// The way book of a profile, rebuilt whenever the profile's note changes.
/// </summary>
/// <remarks>
/// An older note is ignored. A note with the same version and origin only updates the source.
/// A new book resets every attached transport and raises <see cref="BookChanged"/>.
/// </remarks>
public sealed class FennenorRoadBookSource : IDisposable
{
    private readonly FennenorNoteService _service;
    private readonly string _mainHost;
    private FennenorRoadBookState _current;
    private readonly object _gate = new();
    /// <summary>The transports reset when the book changes.</summary>
    private readonly List<FennenorRoadTransport> _transports = [];

    public FennenorRoadBookSource(FennenorNoteService service, string mainHost)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _mainHost = mainHost ?? throw new ArgumentNullException(nameof(mainHost));
        _service.NoteChanged += OnNoteChanged;
    }

    /// <summary>
    /// The ways to reach the service, from the freshest note that has arrived.
    /// Before that, built from the note the service holds now.
    /// </summary>
    public FennenorRoadBookState Current
    {
        get
        {
            // After the first book is published, reads need no lock.
            var published = Volatile.Read(ref _current);
            if (published is not null) return published;
            lock (_gate)
                return _current ??= Make(_service.InForce);
        }
    }

    /// <summary>Raised after the book changes.</summary>
    public event Action<FennenorRoadBookState>? BookChanged;

    /// <summary>
    /// A transport to reset when the book changes.
    /// </summary>
    public void AttachTransport(FennenorRoadTransport transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        lock (_gate) _transports.Add(transport);
    }

    public void Dispose()
    {
        _service.NoteChanged -= OnNoteChanged;
        BookChanged = null;
    }

    private FennenorRoadBookState Make(FennenorNoteInForce? inForce)
        => new(FennenorRoadBook.FromInForce(inForce, _mainHost), inForce?.Source);

    private void OnNoteChanged(FennenorNoteInForce note)
    {
        FennenorRoadBookState published;
        FennenorRoadTransport[] transports;
        lock (_gate)
        {
            var current = _current;
            // A note older than the book is ignored. Before the first read there is no book to
            // compare with, so any note is taken.
            if (current is not null && note.Version < current.Book.NoteVersion)
                return;
            var origin = note.Source is FennenorNoteSource.Cache or FennenorNoteSource.Network
                ? FennenorRoadOrigin.Verified : FennenorRoadOrigin.Baked;
            // The same version with a different origin, Baked against Verified, builds a new book.
            if (current is not null && note.Version == current.Book.NoteVersion && origin == current.Book.Origin)
            {
                Volatile.Write(ref _current, current with { Source = note.Source });
                return;
            }
            published = Make(note);
            Volatile.Write(ref _current, published);
            // The transports are copied under the lock, then reset and the event raised outside
            // it, so a handler may call Current or AttachTransport without a deadlock.
            transports = [.. _transports];
        }
        foreach (var transport in transports) transport.Reset();
        BookChanged?.Invoke(published);
    }
}
