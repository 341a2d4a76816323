/*
 * Decides, per module, whether another restart is allowed and how long to wait first, using a
 * sliding time window of granted restarts. Evaluate validates the policy, reads the clock, then,
 * under one lock, prunes that module's history and either refuses or records the restart and
 * computes its backoff. The backoff starts at the policy minimum and doubles on each attempt, up
 * to the policy maximum.
 */
using Prirelix.Edge.Contracts.Releases;

namespace Prirelix.Edge.Service.Supervision.Restart;

/// <summary>
/// Applies the signed per-module backoff and crash-storm policy using injectable monotonic-like time.
/// </summary>
internal sealed class ModuleRestartPolicyEvaluator
{
    private readonly TimeProvider timeProvider;
    private readonly object gate = new();
    /// <summary>
    /// Holds only granted restarts, keyed by module id compared ordinally; it is read and written
    /// only while holding gate.
    /// </summary>
    private readonly Dictionary<string, List<DateTimeOffset>> restartHistoryByModule =
        new(StringComparer.Ordinal);

    internal ModuleRestartPolicyEvaluator(TimeProvider? timeProvider = null)
    {
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    internal ModuleRestartDecision Evaluate(
        string moduleId,
        WindowsModuleRestartV1 policy)
    {
        ArgumentNullException.ThrowIfNull(moduleId);
        ArgumentNullException.ThrowIfNull(policy);
        ValidatePolicy(policy);

        DateTimeOffset now = timeProvider.GetUtcNow();
        TimeSpan window = TimeSpan.FromSeconds(policy.WindowSeconds);
        lock (gate)
        {
            List<DateTimeOffset> restarts = GetOrCreateHistory(moduleId);
            // Entries at or before the window start are dropped: with a 60 s window and now at
            // t=100 s, an entry at t=40 s goes and one at t=41 s stays.
            restarts.RemoveAll(attempt => attempt <= now - window);
            int restartsBeforeNewAttempt = restarts.Count;
            // A refused attempt is not added, so the history is not extended by refusals and
            // restarts are allowed again once old entries leave the window.
            if (restartsBeforeNewAttempt >= policy.MaximumRestarts)
            {
                return ModuleRestartDecision.CrashStormExceeded(restartsBeforeNewAttempt + 1);
            }

            restarts.Add(now);
            int attemptNumber = restartsBeforeNewAttempt + 1;
            return ModuleRestartDecision.Restart(
                ComputeBackoff(policy, attemptNumber),
                attemptNumber);
        }
    }

    private List<DateTimeOffset> GetOrCreateHistory(string moduleId)
    {
        if (!restartHistoryByModule.TryGetValue(moduleId, out List<DateTimeOffset>? restarts))
        {
            restarts = [];
            restartHistoryByModule[moduleId] = restarts;
        }

        return restarts;
    }

    private static TimeSpan ComputeBackoff(
        WindowsModuleRestartV1 policy,
        int attemptNumber)
    {
        // Example with a minimum of 2 s and a maximum of 30 s: attempts 1 to 4 give 2, 4, 8 and 16
        // s, and attempt 5 gives 32 s, which is capped to 30 s.
        double multiplier = Math.Pow(2, attemptNumber - 1);
        double seconds = policy.MinimumBackoffSeconds * multiplier;
        return TimeSpan.FromSeconds(
            double.IsInfinity(seconds) || seconds > policy.MaximumBackoffSeconds
                ? policy.MaximumBackoffSeconds
                : seconds);
    }

    private static void ValidatePolicy(WindowsModuleRestartV1 policy)
    {
        // These checks keep the window and backoff positive and ensure at least one restart can be
        // granted before a crash storm is reported.
        if (policy.MinimumBackoffSeconds <= 0 ||
            policy.MaximumBackoffSeconds < policy.MinimumBackoffSeconds ||
            policy.MaximumRestarts <= 0 ||
            policy.WindowSeconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(policy));
        }
    }
}
