/*
 * For each qualifying transition the policy evaluator yields a decision, which an optional
 * observer sees first. A crash-storm decision fires the storm callback; any other decision arms a
 * one-shot timer with its backoff and attempt number. Timers live in a dictionary keyed by module
 * under one lock, and a firing timer removes itself before calling onRestart outside the lock.
 * Cancel drops one module's timer, DisposeAsync drops all of them and blocks new ones, and
 * non-fatal callback exceptions are swallowed.
 */
using Prirelix.Edge.Service.Supervision.Health;

namespace Prirelix.Edge.Service.Supervision.Restart;

/// <summary>
/// Turns Exited health transitions into one pending restart timer per module, or reports a crash
/// storm instead of scheduling.
/// </summary>
internal sealed class ModuleRestartScheduler : IAsyncDisposable
{
    private readonly ModuleRegistry registry;
    private readonly ModuleRestartPolicyEvaluator evaluator;
    private readonly TimeProvider timeProvider;
    private readonly Action<string, int> onRestart;
    private readonly Action<string> onCrashStormExceeded;
    private readonly Action<ModuleHealthTransition, ModuleRestartDecision>? onDecisionEvaluated;
    private readonly object gate = new();
    /// <summary>
    /// Holds at most one pending timer per module id, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, ITimer> pendingRestartsByModule = new(StringComparer.Ordinal);
    /// <summary>
    /// An int so DisposeAsync can set it once with Interlocked.Exchange; Schedule reads it under
    /// the gate and arms nothing after it is set.
    /// </summary>
    private int disposed;

    internal ModuleRestartScheduler(
        ModuleRegistry registry,
        Action<string, int> onRestart,
        Action<string> onCrashStormExceeded,
        TimeProvider? timeProvider = null,
        ModuleRestartPolicyEvaluator? evaluator = null,
        Action<ModuleHealthTransition, ModuleRestartDecision>? onDecisionEvaluated = null)
    {
        this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
        this.onRestart = onRestart ?? throw new ArgumentNullException(nameof(onRestart));
        this.onCrashStormExceeded = onCrashStormExceeded
            ?? throw new ArgumentNullException(nameof(onCrashStormExceeded));
        this.timeProvider = timeProvider ?? TimeProvider.System;
        this.evaluator = evaluator ?? new ModuleRestartPolicyEvaluator(this.timeProvider);
        this.onDecisionEvaluated = onDecisionEvaluated;
    }

    internal void HandleTransition(ModuleHealthTransition transition)
    {
        ArgumentNullException.ThrowIfNull(transition);
        // Only Exited transitions for modules still in the registry count; anything else
        // returns before the evaluator runs, so it is never charged as an attempt.
        if (transition.Status != ModuleHealthStatus.Exited
            || !registry.TryGet(transition.ModuleId, out var module))
        {
            return;
        }

        var decision = evaluator.Evaluate(transition.ModuleId, module.Restart);
        if (onDecisionEvaluated is not null)
        {
            // Observer exceptions are swallowed so a throwing observer cannot stop the restart or
            // storm handling that follows.
            SafeInvoke(() => onDecisionEvaluated(transition, decision));
        }

        if (decision.Kind == ModuleRestartDecisionKind.CrashStormExceeded)
        {
            SafeInvoke(() => onCrashStormExceeded(transition.ModuleId));
            return;
        }

        // Example: a decision with a 2-second backoff and attempt 3 calls onRestart(moduleId, 3)
        // two seconds later, unless replaced or cancelled first.
        Schedule(transition.ModuleId, decision.Backoff, decision.AttemptNumber);
    }

    /// <summary>
    /// Does nothing when no timer is pending for the module, including after DisposeAsync.
    /// </summary>
    internal void Cancel(string moduleId)
    {
        lock (gate)
        {
            if (pendingRestartsByModule.Remove(moduleId, out var timer))
            {
                timer.Dispose();
            }
        }
    }

    private void Schedule(string moduleId, TimeSpan backoff, int attemptNumber)
    {
        lock (gate)
        {
            if (disposed != 0)
            {
                return;
            }

            // A newer Exited transition replaces the pending timer, so only the latest decision's
            // attempt number can fire.
            if (pendingRestartsByModule.Remove(moduleId, out var existingTimer))
            {
                existingTimer.Dispose();
            }

            ITimer? timer = null;
            // The callback reads the timer through a closure. Even with a zero backoff it never
            // sees the variable unassigned, because it must take gate, which this method holds
            // until the timer is stored.
            timer = timeProvider.CreateTimer(
                _ => FireRestart(moduleId, attemptNumber, () => timer),
                null,
                backoff,
                Timeout.InfiniteTimeSpan);
            pendingRestartsByModule[moduleId] = timer;
        }
    }

    private void FireRestart(string moduleId, int attemptNumber, Func<ITimer?> ownTimer)
    {
        lock (gate)
        {
            // A timer that a newer schedule or Cancel has already replaced or removed is stale and
            // restarts nothing. The entry is removed before the callback so a transition raised
            // during the restart can schedule a fresh timer.
            if (!pendingRestartsByModule.TryGetValue(moduleId, out var pendingTimer) ||
                pendingTimer != ownTimer())
            {
                return;
            }

            pendingRestartsByModule.Remove(moduleId);
            pendingTimer.Dispose();
        }

        // Runs outside gate, so a slow restart does not block Cancel, Schedule or other timers
        // firing.
        SafeInvoke(() => onRestart(moduleId, attemptNumber));
    }

    private static void SafeInvoke(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
        }
    }

    public ValueTask DisposeAsync()
    {
        // Only the first call clears timers; later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return ValueTask.CompletedTask;
        }

        lock (gate)
        {
            // Callbacks already waiting on gate find their entry gone after the Clear and restart
            // nothing.
            foreach (var timer in pendingRestartsByModule.Values)
            {
                timer.Dispose();
            }

            pendingRestartsByModule.Clear();
        }

        return ValueTask.CompletedTask;
    }

    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
}
