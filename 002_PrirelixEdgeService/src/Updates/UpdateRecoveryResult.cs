/*
 * Builds recovery outcomes through four factories, which fix how Succeeded, RequiresRepair,
 * Disposition and FailureReason combine.
 */
using Prirelix.Edge.Service.Supervision.Orchestration;

namespace Prirelix.Edge.Service.Updates;

internal sealed record UpdateRecoveryResult(
    bool Succeeded,
    bool RequiresRepair,
    UpdateRecoveryDisposition? Disposition,
    UpdateRecoveryFailureReason? FailureReason,
    ModuleSupervisorReadiness? Readiness)
{
    /// <summary>
    /// A missing journal, a journal for another operation or a terminal state is reported as
    /// success with no repair needed.
    /// </summary>
    internal static UpdateRecoveryResult CreateNoAction(UpdateRecoveryDisposition disposition)
    {
        return new UpdateRecoveryResult(
            Succeeded: true,
            RequiresRepair: false,
            Disposition: disposition,
            FailureReason: null,
            Readiness: null);
    }

    /// <summary>
    /// This is the only shape with both a disposition and a failure reason. It is also the only
    /// repair case in which recovery writes no journal entry.
    /// </summary>
    internal static UpdateRecoveryResult CreateCorruptJournal()
    {
        return new UpdateRecoveryResult(
            Succeeded: false,
            RequiresRepair: true,
            Disposition: UpdateRecoveryDisposition.JournalCorrupt,
            FailureReason: UpdateRecoveryFailureReason.JournalCorrupt,
            Readiness: null);
    }

    /// <summary>
    /// Readiness is passed only after modules were started, as with RolledBack and
    /// RollbackVerified. Other successes leave it null.
    /// </summary>
    internal static UpdateRecoveryResult CreateSuccess(
        UpdateRecoveryDisposition disposition,
        ModuleSupervisorReadiness? readiness = null)
    {
        return new UpdateRecoveryResult(
            Succeeded: true,
            RequiresRepair: false,
            Disposition: disposition,
            FailureReason: null,
            Readiness: readiness);
    }

    /// <summary>
    /// Every failure requires repair and carries no disposition.
    /// </summary>
    internal static UpdateRecoveryResult CreateFailure(UpdateRecoveryFailureReason reason)
    {
        return new UpdateRecoveryResult(
            Succeeded: false,
            RequiresRepair: true,
            Disposition: null,
            FailureReason: reason,
            Readiness: null);
    }
}
