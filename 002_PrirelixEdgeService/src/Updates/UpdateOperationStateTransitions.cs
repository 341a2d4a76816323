/*
 * Decides which update-operation state changes are allowed, using a fixed whitelist of (from, to)
 * pairs and a set of terminal states. The forward path runs Idle, Downloading, Verifying, Staged,
 * Preflight, Stopping, BackingUp, Activating, Starting, VerifyingReadiness, Committing, Succeeded,
 * and Idle may also jump straight to Staged. Failures up to Preflight can only go to Failed, while
 * failures from Stopping onward go to RollingBack or RepairRequired. Rollback then moves through
 * RollbackVerifying to RolledBack, or falls to RepairRequired.
 */
namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Central, service-internal V1 transition whitelist.
/// </summary>
internal static class UpdateOperationStateTransitions
{
    /// <summary>
    /// Any pair not listed is rejected, including self-transitions such as (Staged, Staged). Idle
    /// has no failure edge, and Failed cannot be reached once Stopping has been entered.
    /// </summary>
    private static readonly HashSet<(UpdateOperationState From, UpdateOperationState To)> AllowedEdges = new()
    {
        (UpdateOperationState.Idle, UpdateOperationState.Downloading),
        (UpdateOperationState.Idle, UpdateOperationState.Staged),
        (UpdateOperationState.Downloading, UpdateOperationState.Verifying),
        (UpdateOperationState.Verifying, UpdateOperationState.Staged),
        (UpdateOperationState.Staged, UpdateOperationState.Preflight),
        (UpdateOperationState.Preflight, UpdateOperationState.Stopping),
        (UpdateOperationState.Stopping, UpdateOperationState.BackingUp),
        (UpdateOperationState.BackingUp, UpdateOperationState.Activating),
        (UpdateOperationState.Activating, UpdateOperationState.Starting),
        (UpdateOperationState.Starting, UpdateOperationState.VerifyingReadiness),
        (UpdateOperationState.VerifyingReadiness, UpdateOperationState.Committing),
        (UpdateOperationState.Committing, UpdateOperationState.Succeeded),
        (UpdateOperationState.Downloading, UpdateOperationState.Failed),
        (UpdateOperationState.Verifying, UpdateOperationState.Failed),
        (UpdateOperationState.Staged, UpdateOperationState.Failed),
        (UpdateOperationState.Preflight, UpdateOperationState.Failed),
        (UpdateOperationState.Stopping, UpdateOperationState.RollingBack),
        (UpdateOperationState.Stopping, UpdateOperationState.RepairRequired),
        (UpdateOperationState.BackingUp, UpdateOperationState.RollingBack),
        (UpdateOperationState.BackingUp, UpdateOperationState.RepairRequired),
        (UpdateOperationState.Activating, UpdateOperationState.RollingBack),
        (UpdateOperationState.Activating, UpdateOperationState.RepairRequired),
        (UpdateOperationState.Starting, UpdateOperationState.RollingBack),
        (UpdateOperationState.Starting, UpdateOperationState.RepairRequired),
        (UpdateOperationState.VerifyingReadiness, UpdateOperationState.RollingBack),
        (UpdateOperationState.VerifyingReadiness, UpdateOperationState.RepairRequired),
        (UpdateOperationState.Committing, UpdateOperationState.RollingBack),
        (UpdateOperationState.Committing, UpdateOperationState.RepairRequired),
        (UpdateOperationState.RollingBack, UpdateOperationState.RollbackVerifying),
        (UpdateOperationState.RollingBack, UpdateOperationState.RepairRequired),
        (UpdateOperationState.RollbackVerifying, UpdateOperationState.RolledBack),
        (UpdateOperationState.RollbackVerifying, UpdateOperationState.RepairRequired),
    };

    /// <summary>
    /// None of these states appears as a "from" in AllowedEdges, so IsValid returns false for every
    /// move out of a terminal state.
    /// </summary>
    private static readonly HashSet<UpdateOperationState> TerminalStates = new()
    {
        UpdateOperationState.Succeeded,
        UpdateOperationState.RolledBack,
        UpdateOperationState.Failed,
        UpdateOperationState.RepairRequired,
    };

    internal static bool IsTerminal(UpdateOperationState state) => TerminalStates.Contains(state);

    internal static bool IsValid(UpdateOperationState from, UpdateOperationState to) =>
        AllowedEdges.Contains((from, to));

    /// <summary>
    /// Returns the target state so a caller can write the assignment and the check as one step, for
    /// example state = RequireValid(state, next).
    /// </summary>
    internal static UpdateOperationState RequireValid(UpdateOperationState from, UpdateOperationState to)
    {
        if (!IsValid(from, to))
        {
            // The second argument is null, so the exception carries only the InvalidTransition
            // reason.
            throw new UpdateJournalException(UpdateJournalFailureReason.InvalidTransition, null);
        }

        return to;
    }
}
