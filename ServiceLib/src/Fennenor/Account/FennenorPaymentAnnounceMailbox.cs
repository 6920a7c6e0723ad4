namespace ServiceLib.Fennenor.Account;

/// <summary>The payment activation's holding place. The background watcher finds and announces
/// a plan before the window has been raised for that finished payment; supplies whatever is
/// held by the time it comes up. At most one is held; a later offer replaces it.</summary>
public sealed class FennenorPaymentAnnounceMailbox
{
    private readonly object _gate = new();
    private FennenorPaymentWatchState? _held;
    private bool _surfaceReady;

    /// <summary>Whether an announcement is waiting for a window to raise it.</summary>
    public bool HasUndelivered
    {
        get
        {
            lock (_gate)
            {
                return _held is not null;
            }
        }
    }

    /// <summary>Whether an open window exists to announce into right now.</summary>
    public bool IsSurfaceReady
    {
        get
        {
            lock (_gate)
            {
                return _surfaceReady;
            }
        }
    }

    /// <summary>Returns the state back when it should be announced at once, because a window is
    /// up; otherwise the state is held for the next window.</summary>
    public FennenorPaymentWatchState? Offer(FennenorPaymentWatchState? state)
    {
        // A null offer neither replaces what is held nor reports anything.
        if (state is null)
        {
            return null;
        }

        lock (_gate)
        {
            // While a window is up nothing is held; the caller announces the returned state
            // itself.
            if (_surfaceReady)
            {
                return state;
            }

            // Replaces any earlier state still waiting, so only the latest is delivered.
            _held = state;
            return null;
        }
    }

    /// <summary>A window is up: hands over whatever was held, none when nothing arrived first.</summary>
    public FennenorPaymentWatchState? SurfaceReady()
    {
        lock (_gate)
        {
            // Marks ready and takes the held state in one lock, so no offer lands between them and
            // is lost.
            _surfaceReady = true;
            var state = _held;
            _held = null;
            return state;
        }
    }

    /// <summary>The window went away; later offers are held again.</summary>
    public void SurfaceLost()
    {
        lock (_gate)
        {
            // Anything offered afterward is held until SurfaceReady is called again.
            _surfaceReady = false;
        }
    }
}
