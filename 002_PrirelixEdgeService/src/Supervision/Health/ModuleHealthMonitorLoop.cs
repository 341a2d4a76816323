/*
 * Polls a ModuleHealthMonitor on a background PeriodicTimer and passes each reported transition to
 * a callback. The loop starts in the constructor and ends only through DisposeAsync, which cancels
 * the token, waits for the loop to finish and then disposes the token source. Non-fatal exceptions
 * from a poll or from the callback are swallowed, so one failure does not stop later polls.
 */
namespace Prirelix.Edge.Service.Supervision.Health;

internal sealed class ModuleHealthMonitorLoop : IAsyncDisposable
{
    private readonly CancellationTokenSource cancellation = new();
    private readonly Action<ModuleHealthTransition> onTransition;
    private readonly Task loopTask;
    private int disposed;

    internal ModuleHealthMonitorLoop(
        ModuleHealthMonitor monitor,
        TimeSpan pollInterval,
        Action<ModuleHealthTransition> onTransition)
    {
        ArgumentNullException.ThrowIfNull(monitor);
        ArgumentNullException.ThrowIfNull(onTransition);

        // A zero or negative interval is rejected here, before any background work starts.
        if (pollInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(pollInterval));
        }

        this.onTransition = onTransition;
        loopTask = Task.Run(() => RunAsync(monitor, pollInterval, cancellation.Token));
    }

    private async Task RunAsync(
        ModuleHealthMonitor monitor,
        TimeSpan pollInterval,
        CancellationToken cancellationToken)
    {
        using PeriodicTimer timer = new(pollInterval);

        try
        {
            // The first poll runs one full interval after construction, not immediately.
            // Cancellation surfaces as OperationCanceledException, which the catch below absorbs.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                Dispatch(monitor);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Dispatch(ModuleHealthMonitor monitor)
    {
        IReadOnlyList<ModuleHealthTransition> transitions;
        try
        {
            transitions = monitor.PollOnce();
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            // A failed poll only skips this tick; the next tick polls again.
            return;
        }

        foreach (ModuleHealthTransition transition in transitions)
        {
            try
            {
                // Each callback call is isolated, so a throwing handler does not stop the
                // remaining transitions in the batch.
                onTransition(transition);
            }
            catch (Exception callbackException) when (!IsFatal(callbackException))
            {
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The second and later calls return at once without touching the disposed token source.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        cancellation.Cancel();

        try
        {
            await loopTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Only these three exception types escape the catch filters; all others are swallowed.
    /// </summary>
    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException
            or StackOverflowException
            or AccessViolationException;
}
