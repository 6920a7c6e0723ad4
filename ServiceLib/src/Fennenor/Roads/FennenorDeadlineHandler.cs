/*
 * Bounds each HTTP call through the handler with a deadline whose token is published in an
 * async-local and read through Current. The token is not handed to the inner handler, so only
 * inner code that reads Current observes it. A call made while another call's deadline is current
 * links to it, so the outer deadline still applies.
 */
using System.Net.Http;

namespace ServiceLib.Fennenor.Roads;

using System.Net.Sockets;

public sealed class FennenorDeadlineHandler(TimeSpan? callDeadline = null) : DelegatingHandler
{
    public TimeSpan CallDeadline { get; } = callDeadline ?? DefaultCallDeadline;
    public static readonly TimeSpan DefaultCallDeadline = TimeSpan.FromSeconds(15);
    public static readonly HttpRequestOptionsKey<TimeSpan> DeadlineOption = new("fennenor.deadline");
    private static readonly AsyncLocal<CancellationToken> s_current = new();
    public static CancellationToken Current => s_current.Value;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var limit = CallDeadline;
        // The option only tightens the limit unless that limit is infinite: with the 15 s default,
        // an option of 5 s gives 5 s, 30 s keeps 15 s, and a negative value becomes zero.
        if (request.Options.TryGetValue(DeadlineOption, out var perRequest)
            && (limit == Timeout.InfiniteTimeSpan || perRequest < limit))
            limit = perRequest < TimeSpan.Zero ? TimeSpan.Zero : perRequest;
        var previous = s_current.Value;
        using var deadline = previous.CanBeCanceled
            ? CancellationTokenSource.CreateLinkedTokenSource(previous)
            : new CancellationTokenSource();
        deadline.CancelAfter(limit);
        s_current.Value = deadline.Token;
        try
        {
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (deadline.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Only expiry of this deadline is rewrapped as a timeout; cancellation through the
            // caller's own token propagates unchanged.
            throw new TaskCanceledException(
                $"the call did not finish within its deadline of {limit.TotalSeconds:0.#} s",
                new TimeoutException(ex.Message, ex),
                deadline.Token);
        }
        finally
        {
            s_current.Value = previous;
        }
    }
}
