namespace ServiceLib.Fennenor.Account;

/// <summary>Joins the payment watch to the window: an outcome the watch settles or replays, when
/// <see cref="FennenorPaymentAnnouncePolicy"/> raises a window for it, goes into the
/// <see cref="FennenorPaymentAnnounceMailbox"/>, is shown once a window is up, and is then
/// acknowledged, so the watch does not replay it on the next start.</summary>
public sealed class FennenorPaymentAnnouncer
{
    private readonly FennenorPaymentAnnounceMailbox _mailbox = new();
    private readonly FennenorPendingPaymentService _watch;
    private Action<FennenorPaymentWatchState>? _show;

    /// <summary>Made before the watch starts, so an outcome it replays at start is held for the
    /// window.</summary>
    public FennenorPaymentAnnouncer(FennenorPendingPaymentService watch)
    {
        _watch = watch;
        AppEvents.FennenorPaymentWatchChanged.AsObservable().Subscribe(state =>
        {
            if (FennenorPaymentAnnouncePolicy.ShouldRaiseWindow(state.Outcome))
            {
                Announce(_mailbox.Offer(state));
            }
        });
    }

    /// <summary>A window is up and shows announcements through <paramref name="show"/>; what was
    /// held is shown now.</summary>
    public void SurfaceReady(Action<FennenorPaymentWatchState> show)
    {
        _show = show;
        Announce(_mailbox.SurfaceReady());
    }

    /// <summary>The window went away; later outcomes are held for the next one.</summary>
    public void SurfaceLost() => _mailbox.SurfaceLost();

    private void Announce(FennenorPaymentWatchState? state)
    {
        if (state is null)
        {
            return;
        }

        _show?.Invoke(state);
        // Only a replayable outcome has a record to clear.
        if (state.AwaitsReceipt)
        {
            _ = _watch.AcknowledgeAnnouncementAsync(state.PaymentId);
        }
    }
}
