/*
 * Decides what to do with an update that was interrupted. It reads the update journal and, for the
 * operation named in the request, does one of four things: nothing, close the operation as failed,
 * finish a rollback that is already being verified, or run a full rollback through
 * UpdateRollbackDriver. RecoverAsync makes its checks in a fixed order: whether the journal exists
 * and loads, the operation id, terminal state, pre-mutation state, rollback verification, release
 * state and migration class. Each outcome that needs a person appends RepairRequired and returns a
 * failure. The rollback driver it creates gets the same stores, readiness checker and clock, so
 * both write to one journal.
 */
using Prirelix.Edge.Service.Releases;
using Prirelix.Edge.Service.Supervision.Orchestration;

namespace Prirelix.Edge.Service.Updates;

internal sealed class UpdateRecoveryDriver
{
    /// <summary>
    /// Handed to every UpdateRollbackDriver built in RecoverAsync, so both drivers read and write
    /// the same journal and release records.
    /// </summary>
    private readonly UpdateJournalStore journalStore;
    private readonly ReleaseStateStore releaseStateStore;
    private readonly IPosCoreReadinessChecker posCoreReadinessChecker;
    private readonly TimeProvider timeProvider;

    internal UpdateRecoveryDriver(
        UpdateJournalStore journalStore,
        ReleaseStateStore releaseStateStore,
        IPosCoreReadinessChecker posCoreReadinessChecker,
        TimeProvider? timeProvider = null)
    {
        this.journalStore = journalStore ?? throw new ArgumentNullException(nameof(journalStore));
        this.releaseStateStore = releaseStateStore ?? throw new ArgumentNullException(nameof(releaseStateStore));
        this.posCoreReadinessChecker = posCoreReadinessChecker ?? throw new ArgumentNullException(nameof(posCoreReadinessChecker));
        // A null clock falls back to the system clock; all journal and activation timestamps come
        // from this one source.
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    internal async Task<UpdateRecoveryResult> RecoverAsync(UpdateRecoveryRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A missing or corrupt journal is answered without writing to it. Only a loaded snapshot
        // goes on to the state checks.
        var load = journalStore.Load();
        if (load.Outcome == UpdateJournalLoadOutcome.NotFound)
        {
            // No-action results count as Succeeded, so a host with no pending update reports
            // success.
            return UpdateRecoveryResult.CreateNoAction(UpdateRecoveryDisposition.NoJournal);
        }

        if (load.Outcome == UpdateJournalLoadOutcome.Corrupt)
        {
            return UpdateRecoveryResult.CreateCorruptJournal();
        }

        var snapshot = load.Snapshot!;
        // The comparison is ordinal, so ids that differ only in case count as different
        // operations. A journal for another operation is left untouched.
        if (!string.Equals(snapshot.OperationId, request.OperationId, StringComparison.Ordinal))
        {
            return UpdateRecoveryResult.CreateNoAction(UpdateRecoveryDisposition.OperationMismatch);
        }

        var state = snapshot.CurrentState;
        if (UpdateOperationStateTransitions.IsTerminal(state))
        {
            return UpdateRecoveryResult.CreateNoAction(UpdateRecoveryDisposition.AlreadyTerminal);
        }

        // Pre-mutation states are closed as Failed without stopping modules or reading release
        // state.
        if (IsPreMutation(state))
        {
            AppendJournal(request.OperationId, UpdateOperationState.Failed);
            return UpdateRecoveryResult.CreateSuccess(UpdateRecoveryDisposition.PreMutationAborted);
        }

        // The rollback driver journals RollbackVerifying only after its stop, switch and start. At
        // this state, recovery re-checks and restarts; it does not repeat the stop and switch.
        if (state == UpdateOperationState.RollbackVerifying)
        {
            return await CompleteRollbackVerificationAsync(request, cancellationToken).ConfigureAwait(false);
        }

        // Release state is checked before the migration class, so a mismatch is reported as
        // ReleaseStateMismatch even for forward-only updates.
        if (!HasExpectedReleaseState(request, state))
        {
            AppendJournal(request.OperationId, UpdateOperationState.RepairRequired);
            return UpdateRecoveryResult.CreateFailure(UpdateRecoveryFailureReason.ReleaseStateMismatch);
        }

        // A forward-only migration is never rolled back automatically, even when the release state
        // matches.
        if (request.MigrationClass == UpdateMigrationClass.ForwardOnly)
        {
            AppendJournal(request.OperationId, UpdateOperationState.RepairRequired);
            return UpdateRecoveryResult.CreateFailure(UpdateRecoveryFailureReason.ForwardOnlyMigration);
        }

        // UpdateRollbackDriver refuses to run unless the journal's current state is RollingBack
        // for this operation, so this entry must be written before the call. A state that is
        // already RollingBack is not appended a second time.
        if (state != UpdateOperationState.RollingBack)
        {
            AppendJournal(request.OperationId, UpdateOperationState.RollingBack);
        }

        var rollbackDriver = new UpdateRollbackDriver(
            journalStore,
            releaseStateStore,
            posCoreReadinessChecker,
            timeProvider);
        // The target release and supervisor are passed before the current ones.
        var rollbackResult = await rollbackDriver.RollbackAsync(
            new UpdateRollbackRequest(
                request.OperationId,
                request.TargetReleaseId,
                request.CurrentReleaseId,
                request.TargetSupervisor,
                request.CurrentSupervisor,
                request.PosCoreModuleId),
            cancellationToken).ConfigureAwait(false);

        // Readiness is reported only on success. The rollback's failure reason is translated into
        // the recovery's own reasons.
        return rollbackResult.Succeeded
            ? UpdateRecoveryResult.CreateSuccess(UpdateRecoveryDisposition.RolledBack, rollbackResult.Readiness)
            : UpdateRecoveryResult.CreateFailure(MapRollbackFailure(rollbackResult.FailureReason));
    }

    /// <summary>
    /// Requires active to equal the current release and previous to equal the target, which is how
    /// SwitchActiveReleaseBack leaves them. It then starts the current supervisor and applies the
    /// same readiness checks as the rollback driver. It ends with RolledBack or RepairRequired.
    /// </summary>
    private async Task<UpdateRecoveryResult> CompleteRollbackVerificationAsync(
        UpdateRecoveryRequest request,
        CancellationToken cancellationToken)
    {
        var active = releaseStateStore.LoadActive();
        var previous = releaseStateStore.LoadPrevious();
        // Both records must load. For example, if active still names the target release, the
        // switch did not land and the operation needs repair.
        if (active.Outcome != ReleaseActivationStateLoadOutcome.Loaded ||
            previous.Outcome != ReleaseActivationStateLoadOutcome.Loaded ||
            !string.Equals(active.State!.ReleaseId, request.CurrentReleaseId, StringComparison.Ordinal) ||
            !string.Equals(previous.State!.ReleaseId, request.TargetReleaseId, StringComparison.Ordinal))
        {
            AppendJournal(request.OperationId, UpdateOperationState.RepairRequired);
            return UpdateRecoveryResult.CreateFailure(UpdateRecoveryFailureReason.ReleaseStateMismatch);
        }

        ModuleSupervisorStartResult startResult;
        try
        {
            // Any exception other than the three IsFatal types becomes RollbackTargetStartFailed,
            // including a cancellation during start.
            startResult = await request.CurrentSupervisor.StartAllAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            AppendJournal(request.OperationId, UpdateOperationState.RepairRequired);
            return UpdateRecoveryResult.CreateFailure(UpdateRecoveryFailureReason.RollbackTargetStartFailed);
        }

        // Only Failed readiness is rejected. Any other readiness value passes and is returned in
        // the result.
        if (startResult.Readiness == ModuleSupervisorReadiness.Failed)
        {
            AppendJournal(request.OperationId, UpdateOperationState.RepairRequired);
            return UpdateRecoveryResult.CreateFailure(UpdateRecoveryFailureReason.RequiredModuleNotReady);
        }

        // The POS core checker runs only when a module id is given and that module reported
        // Started. Any other outcome for that module skips the check.
        if (request.PosCoreModuleId is not null &&
            startResult[request.PosCoreModuleId].Kind == ModuleStartupOutcomeKind.Started &&
            !await posCoreReadinessChecker.CheckAsync(cancellationToken).ConfigureAwait(false))
        {
            AppendJournal(request.OperationId, UpdateOperationState.RepairRequired);
            return UpdateRecoveryResult.CreateFailure(UpdateRecoveryFailureReason.PosCoreNotReady);
        }

        AppendJournal(request.OperationId, UpdateOperationState.RolledBack);
        return UpdateRecoveryResult.CreateSuccess(
            UpdateRecoveryDisposition.RollbackVerified,
            startResult.Readiness);
    }

    /// <summary>
    /// At Stopping or BackingUp the active release must still be the current one; later states
    /// accept either release, since a switch may or may not have happened. A
    /// missing previous release is allowed, a corrupt one is not.
    /// </summary>
    private bool HasExpectedReleaseState(UpdateRecoveryRequest request, UpdateOperationState state)
    {
        var active = releaseStateStore.LoadActive();
        var previous = releaseStateStore.LoadPrevious();
        if (active.Outcome != ReleaseActivationStateLoadOutcome.Loaded ||
            active.State is null ||
            previous.Outcome == ReleaseActivationStateLoadOutcome.Corrupt)
        {
            return false;
        }

        // Example with current "A" and target "B": at Stopping or BackingUp active must be "A". At
        // later states, either "A" or "B" passes, and "C" fails.
        var activeMatches = state is UpdateOperationState.Stopping or UpdateOperationState.BackingUp
            ? string.Equals(active.State.ReleaseId, request.CurrentReleaseId, StringComparison.Ordinal)
            : string.Equals(active.State.ReleaseId, request.CurrentReleaseId, StringComparison.Ordinal) ||
              string.Equals(active.State.ReleaseId, request.TargetReleaseId, StringComparison.Ordinal);
        if (!activeMatches)
        {
            return false;
        }

        // A previous record that is NotFound passes. A loaded previous record must name one of the
        // two releases in the request.
        return previous.Outcome == ReleaseActivationStateLoadOutcome.NotFound ||
            (previous.Outcome == ReleaseActivationStateLoadOutcome.Loaded &&
             previous.State is not null &&
             (string.Equals(previous.State.ReleaseId, request.CurrentReleaseId, StringComparison.Ordinal) ||
              string.Equals(previous.State.ReleaseId, request.TargetReleaseId, StringComparison.Ordinal)));
    }

    private void AppendJournal(string operationId, UpdateOperationState state)
    {
        // Journal timestamps keep full precision, unlike the activation time, which is cut to
        // whole seconds.
        journalStore.Append(operationId, state, timeProvider.GetUtcNow());
    }

    private static bool IsPreMutation(UpdateOperationState state)
    {
        return state is UpdateOperationState.Downloading or
            UpdateOperationState.Verifying or
            UpdateOperationState.Staged or
            UpdateOperationState.Preflight;
    }

    private static UpdateRecoveryFailureReason MapRollbackFailure(UpdateRollbackFailureReason? failureReason)
    {
        // Reasons with no arm of their own, such as NotInRollingBackState or null, become
        // RollbackFailed.
        return failureReason switch
        {
            UpdateRollbackFailureReason.StopFailed => UpdateRecoveryFailureReason.RollbackTargetStopFailed,
            UpdateRollbackFailureReason.ReleaseSwitchFailed => UpdateRecoveryFailureReason.ReleaseSwitchFailed,
            UpdateRollbackFailureReason.StartFailed => UpdateRecoveryFailureReason.RollbackTargetStartFailed,
            UpdateRollbackFailureReason.RequiredModuleNotReady => UpdateRecoveryFailureReason.RequiredModuleNotReady,
            UpdateRollbackFailureReason.PosCoreNotReady => UpdateRecoveryFailureReason.PosCoreNotReady,
            _ => UpdateRecoveryFailureReason.RollbackFailed
        };
    }

    private static bool IsFatal(Exception exception)
    {
        // These three types propagate out of the catch blocks. OperationCanceledException is
        // treated as an ordinary failure.
        return exception is OutOfMemoryException or
            StackOverflowException or
            AccessViolationException;
    }
}
