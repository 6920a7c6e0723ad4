using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace ServiceLib.Events;

/// <summary>A program-wide event: one publisher side, any number of subscribers.</summary>
public class EventChannel<T>
{
    private readonly Subject<T> _subject = new();

    public void Publish(T value) => _subject.OnNext(value);

    public IObservable<T> AsObservable() => _subject.AsObservable();
}

public sealed class EventChannel : EventChannel<Unit>
{
    public void Publish() => Publish(Unit.Default);
}

public static class AppEvents
{
    public static readonly EventChannel SubscriptionsRefreshRequested = new();
    public static readonly EventChannel ProfilesRefreshRequested = new();
    public static readonly EventChannel<bool> HasUpdateNotified = new();
    public static readonly EventChannel FennenorUpdateOfferChanged = new();
    public static readonly EventChannel AppExitRequested = new();
    public static readonly EventChannel<bool> ShowHideWindowRequested = new();
    public static readonly EventChannel<ServiceLib.Fennenor.Account.FennenorPaymentWatchState> FennenorPaymentWatchChanged = new();
}
