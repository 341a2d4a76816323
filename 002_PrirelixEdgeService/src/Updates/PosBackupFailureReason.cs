namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Why running a PosCore maintenance backup failed.
/// </summary>
/// <remarks>
/// Each value names exactly one prohibited outcome this boundary must report without
/// silently succeeding. "Succeeded" here means the boundary reported a backup
/// artifact that was verified to exist and to be non-empty.
/// </remarks>
internal enum PosBackupFailureReason
{
    InvalidRequest,
    ProcessLaunchFailed,
    ProcessTimedOut,
    NonZeroExit,
    EmptyOutput,
    /// <summary>
    /// A relative artifact path would depend on the process's working directory, so it is rejected
    /// rather than resolved.
    /// </summary>
    ArtifactPathNotFullyQualified,
    ArtifactNotFound,
    /// <summary>
    /// The artifact exists but holds zero bytes, which is not counted as a successful backup.
    /// </summary>
    ArtifactEmpty
}
