/*
 * Defines the input and the outcome of a backup run, with factories that pair a success with its
 * artifact path and a failure with its reason.
 */
namespace Prirelix.Edge.Service.Updates;

internal sealed record PosBackupRequest(
    string MaintenanceExecutablePath,
    string DatabasePath,
    string BackupDirectoryPath,
    string Reason,
    TimeSpan Timeout);

/// <summary>
/// Built through the factories, exactly one of BackupArtifactPath and FailureReason is non-null,
/// and it matches Succeeded.
/// </summary>
internal sealed record PosBackupResult(
    bool Succeeded,
    string? BackupArtifactPath,
    PosBackupFailureReason? FailureReason)
{
    internal static PosBackupResult CreateSuccess(string backupArtifactPath) =>
        new(true, backupArtifactPath, null);

    internal static PosBackupResult CreateFailure(PosBackupFailureReason reason) =>
        new(false, null, reason);
}
