using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;

namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Failure kinds for a production update or its startup recovery.
/// </summary>
internal enum ProductionUpdateFailureReason
{
    InvalidRequest,
    Conflict,
    /// <summary>
    /// The currently active release could not be read, so no update or recovery can begin from it.
    /// </summary>
    ActiveReleaseUnavailable,
    VerificationFailed,
    StagingFailed,
    ActivationFailed,
    /// <summary>
    /// Startup recovery found journal evidence it could not trust, so it acts on none of it.
    /// </summary>
    RecoveryEvidenceInvalid,
    RecoveryFailed
}

/// <summary>
/// Failure kinds for production update preflight.
/// </summary>
/// <remarks>
/// Each value names exactly one prohibited condition, so a rejected preflight request carries a
/// reason a caller can act on without inspecting a message. The remaining values after
/// <see cref="TargetIncompatible"/> each correspond to a single unavailability check performed by
/// <see cref="UpdatePreflightCheck"/>.
/// </remarks>
internal enum UpdatePreflightFailureReason
{
    InvalidRequest,
    TargetIncompatible,
    InsufficientDiskSpace,
    ProgramDataNotAccessible,
    CurrentReleaseUnreadable,
    TargetReleaseNotFound,
    BackupPathNotWritable,
    /// <summary>
    /// Blocks a target whose database migration would move the schema backwards.
    /// </summary>
    DatabaseMigrationDowngradeBlocked
}

/// <summary>
/// Migration compatibility declared by release evidence before update activation.
/// </summary>
internal enum UpdateMigrationClass
{
    Reversible,
    /// <summary>
    /// Forward-only migrations cannot be undone, so rollback recovery aborts on them instead of
    /// restoring.
    /// </summary>
    ForwardOnly
}

/// <summary>
/// Failure kinds for the stop → switch → start update coordinator.
/// </summary>
/// <remarks>
/// Each value names exactly one prohibited outcome the coordinator must report without activating an incompatible release.
/// Callers use this reason set to distinguish preflight, stop, verification, and start failures.
/// </remarks>
internal enum UpdateActivationFailureReason
{
    /// <summary>
    /// Activation runs only after preflight, so any other starting state is rejected before
    /// stopping anything.
    /// </summary>
    NotInPreflightState,
    PreflightFailed,
    StopFailed,
    BackupFailed,
    ActivationSwitchFailed,
    StartFailed,
    RequiredModuleNotReady,
    PosCoreNotReady,
    /// <summary>
    /// Modules started and were ready, but the commit record could not be written, so success is
    /// not reported.
    /// </summary>
    CommitEvidenceFailed
}

/// <summary>
/// Failure kinds for the forward-only rollback coordinator.
/// </summary>
/// <remarks>
/// Each value names exactly one prohibited outcome the coordinator must report without reporting
/// rollback success for an incomplete operation.
/// </remarks>
internal enum UpdateRollbackFailureReason
{
    /// <summary>
    /// Rollback runs only from RollingBack, keeping it from starting over an operation in another
    /// state.
    /// </summary>
    NotInRollingBackState,
    StopFailed,
    ReleaseSwitchFailed,
    StartFailed,
    RequiredModuleNotReady,
    PosCoreNotReady
}

/// <summary>
/// Persistent state for one update operation.
/// </summary>
/// <remarks>
/// Deliberately disjoint from Supervision's <c>ModuleRuntimeState</c>, so the update workflow
/// gets no write path into Supervision's state.
/// </remarks>
internal enum UpdateOperationState
{
    Idle,
    Downloading,
    Verifying,
    Staged,
    Preflight,
    Stopping,
    BackingUp,
    Activating,
    Starting,
    VerifyingReadiness,
    Committing,
    Succeeded,
    /// <summary>
    /// Rollback moves forward to the earlier release through its own stop, switch, start and verify
    /// steps.
    /// </summary>
    RollingBack,
    RollbackVerifying,
    RolledBack,
    Failed,
    /// <summary>
    /// Terminal state for an operation that can neither finish nor roll back on its own.
    /// </summary>
    RepairRequired
}

/// <summary>
/// Failure kinds for append-only update-operation journal validation, replay, and file input/output.
/// </summary>
/// <remarks>
/// Each value names exactly one prohibited condition, so a rejected record or transition carries a
/// reason a caller can act on without inspecting an exception message. <see cref="WriteFailure"/>
/// covers any file-system write failure (disk full, an opened file handle holding the file
/// exclusively, etc.) detected before a journal file is live, so the previously durable journal file
/// is never left partially overwritten.
/// </remarks>
internal enum UpdateJournalFailureReason
{
    InvalidPath,
    InvalidOperationId,
    OperationIdMismatch,
    InvalidTransition,
    MalformedJournal,
    ChecksumMismatch,
    /// <summary>
    /// Failure is detected before the new file replaces the live journal, so the last durable
    /// journal stays whole.
    /// </summary>
    WriteFailure
}

/// <summary>
/// Result of replaying an update-operation journal file.
/// </summary>
internal enum UpdateJournalLoadOutcome
{
    NotFound,
    Loaded,
    Corrupt
}

/// <summary>
/// Result of checking whether an operation has durable evidence.
/// </summary>
internal enum UpdateOperationEvidenceLoadOutcome
{
    NotFound,
    Loaded,
    Corrupt
}

/// <summary>
/// Production update recovery decisions.
/// </summary>
/// <remarks>
/// Deliberately a separate enum from Supervision's recovery kinds.
/// </remarks>
internal enum UpdateRecoveryDisposition
{
    NoJournal,
    JournalCorrupt,
    OperationMismatch,
    AlreadyTerminal,
    /// <summary>
    /// The operation was interrupted before any mutation, so it is abandoned with nothing to undo.
    /// </summary>
    PreMutationAborted,
    RolledBack,
    /// <summary>
    /// Unlike RolledBack, the restored release was also proven ready after the switch.
    /// </summary>
    RollbackVerified
}

/// <summary>
/// Why rollback/recovery could not complete safely.
/// </summary>
/// <remarks>
/// Each value names exactly one condition recovery must abort on without mutating the release pointer,
/// module config, database, snapshots, or releases — never a repair, retry, or partial
/// rollback success.
/// </remarks>
internal enum UpdateRecoveryFailureReason
{
    JournalCorrupt,
    ForwardOnlyMigration,
    ReleaseStateMismatch,
    RollbackTargetStopFailed,
    ReleaseSwitchFailed,
    RollbackTargetStartFailed,
    RequiredModuleNotReady,
    PosCoreNotReady,
    RollbackFailed
}
