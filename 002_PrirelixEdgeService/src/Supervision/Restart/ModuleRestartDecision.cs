namespace Prirelix.Edge.Service.Supervision.Restart;

/// <summary>
/// Describes whether a failed module may be restarted and, when permitted, how long to back off first.
/// </summary>
internal readonly record struct ModuleRestartDecision
{
    private ModuleRestartDecision(
        ModuleRestartDecisionKind kind,
        TimeSpan backoff,
        int attemptNumber)
    {
        Kind = kind;
        Backoff = backoff;
        AttemptNumber = attemptNumber;
    }

    internal ModuleRestartDecisionKind Kind { get; }

    internal TimeSpan Backoff { get; }

    internal int AttemptNumber { get; }

    internal static ModuleRestartDecision Restart(
        TimeSpan backoff,
        int attemptNumber) =>
        new(ModuleRestartDecisionKind.Restart, backoff, attemptNumber);

    /// <summary>
    /// Backoff is always zero here, and the attempt number is the one that was refused; it is not
    /// recorded in history.
    /// </summary>
    internal static ModuleRestartDecision CrashStormExceeded(int attemptNumber) =>
        new(ModuleRestartDecisionKind.CrashStormExceeded, TimeSpan.Zero, attemptNumber);
}
