/*
 * Rolls an update back: it stops the failed target's modules, rewrites the active and previous
 * release records, starts the rollback release's modules and checks their readiness. Each action
 * runs only if the one before it succeeded, and the first failure is kept in actionFailure.
 * Afterwards RollbackVerifying is journaled either way, then RolledBack on success or
 * RepairRequired on any failure.
 */
using Prirelix.Edge.Service.Releases;
using Prirelix.Edge.Service.Supervision.Orchestration;

namespace Prirelix.Edge.Service.Updates;

internal sealed class UpdateRollbackDriver
{
    private readonly UpdateJournalStore journalStore;
    private readonly ReleaseStateStore releaseStateStore;
    private readonly IPosCoreReadinessChecker posCoreReadinessChecker;
    private readonly TimeProvider timeProvider;

    internal UpdateRollbackDriver(
        UpdateJournalStore journalStore,
        ReleaseStateStore releaseStateStore,
        IPosCoreReadinessChecker posCoreReadinessChecker,
        TimeProvider? timeProvider = null)
    {
        this.journalStore = journalStore ?? throw new ArgumentNullException(nameof(journalStore));
        this.releaseStateStore = releaseStateStore ?? throw new ArgumentNullException(nameof(releaseStateStore));
        this.posCoreReadinessChecker = posCoreReadinessChecker ?? throw new ArgumentNullException(nameof(posCoreReadinessChecker));
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    internal async Task<UpdateRollbackResult> RollbackAsync(UpdateRollbackRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var load = journalStore.Load();
        // The caller must have journaled RollingBack for this same operation. Otherwise nothing is
        // stopped and nothing is journaled.
        if (load.Outcome is not UpdateJournalLoadOutcome.Loaded
            || !string.Equals(load.Snapshot!.OperationId, request.OperationId, StringComparison.Ordinal)
            || load.Snapshot.CurrentState != UpdateOperationState.RollingBack)
        {
            return UpdateRollbackResult.CreateFailure(UpdateRollbackFailureReason.NotInRollingBackState);
        }

        UpdateRollbackFailureReason? actionFailure = null;
        try
        {
            // Non-fatal exceptions, including cancellation, become StopFailed. When that happens,
            // the switch and start are skipped.
            await request.FailedTargetSupervisor.StopAllAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            actionFailure = UpdateRollbackFailureReason.StopFailed;
        }

        if (actionFailure is null)
        {
            try
            {
                // Only ReleaseStateStoreException is caught here. Any other exception leaves
                // RollbackAsync before any journal entry is written.
                SwitchActiveReleaseBack(request.FailedTargetReleaseId, request.RollbackToReleaseId);
            }
            catch (ReleaseStateStoreException)
            {
                actionFailure = UpdateRollbackFailureReason.ReleaseSwitchFailed;
            }
        }

        ModuleSupervisorStartResult? startResult = null;
        if (actionFailure is null)
        {
            try
            {
                startResult = await request.RollbackToSupervisor.StartAllAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (!IsFatal(exception))
            {
                actionFailure = UpdateRollbackFailureReason.StartFailed;
            }
        }

        // Written whether the actions succeeded or not. A restart that finds this state sends
        // UpdateRecoveryDriver into re-verification rather than another stop and switch.
        AppendJournal(request.OperationId, UpdateOperationState.RollbackVerifying);

        // On an action failure the journal ends RollbackVerifying, then RepairRequired.
        if (actionFailure is not null)
        {
            AppendJournal(request.OperationId, UpdateOperationState.RepairRequired);
            return UpdateRollbackResult.CreateFailure(actionFailure.Value);
        }

        // No actionFailure means StartAllAsync returned, so startResult is set. Only Failed
        // readiness is rejected.
        if (startResult!.Readiness == ModuleSupervisorReadiness.Failed)
        {
            AppendJournal(request.OperationId, UpdateOperationState.RepairRequired);
            return UpdateRollbackResult.CreateFailure(UpdateRollbackFailureReason.RequiredModuleNotReady);
        }

        // The POS core checker is consulted only when a module id is given and that module
        // reported Started. Any other outcome for that module skips it.
        if (request.PosCoreModuleId is not null
            && startResult[request.PosCoreModuleId].Kind == ModuleStartupOutcomeKind.Started
            && !await posCoreReadinessChecker.CheckAsync(cancellationToken).ConfigureAwait(false))
        {
            AppendJournal(request.OperationId, UpdateOperationState.RepairRequired);
            return UpdateRollbackResult.CreateFailure(UpdateRollbackFailureReason.PosCoreNotReady);
        }

        AppendJournal(request.OperationId, UpdateOperationState.RolledBack);
        return UpdateRollbackResult.CreateSuccess(startResult.Readiness);
    }

    private void AppendJournal(string operationId, UpdateOperationState state)
    {
        journalStore.Append(operationId, state, timeProvider.GetUtcNow());
    }

    /// <summary>
    /// Previous is saved before active, and both get the same timestamp. If SaveActive throws after
    /// SavePrevious, previous already names the failed target while active is unchanged, and the
    /// result is ReleaseSwitchFailed.
    /// </summary>
    private void SwitchActiveReleaseBack(string failedTargetReleaseId, string rollbackToReleaseId)
    {
        var activatedAt = TruncateToSeconds(timeProvider.GetUtcNow());
        releaseStateStore.SavePrevious(new ReleaseActivationState(failedTargetReleaseId, activatedAt));
        releaseStateStore.SaveActive(new ReleaseActivationState(rollbackToReleaseId, activatedAt));
    }

    private static DateTimeOffset TruncateToSeconds(DateTimeOffset value)
    {
        // Drops sub-second ticks and sets a zero offset. For example, ticks 12,345,678 minus
        // (12,345,678 % 10,000,000 = 2,345,678) gives 10,000,000. With GetUtcNow the offset is
        // already zero.
        return new DateTimeOffset(value.Ticks - (value.Ticks % TimeSpan.TicksPerSecond), TimeSpan.Zero);
    }

    /// <summary>
    /// Matches UpdateRecoveryDriver.IsFatal. Stop and start exceptions of any other type are turned
    /// into failure reasons.
    /// </summary>
    private static bool IsFatal(Exception exception)
    {
        return exception is OutOfMemoryException or
            StackOverflowException or
            AccessViolationException;
    }
}
