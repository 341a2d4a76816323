using Prirelix.Edge.Service.Hosting;
using Prirelix.Edge.Service.Releases;

namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// The backup step of an installed-bundle update: every storage that was present at inspection is
/// snapshotted by its own maintenance tool into <c>backups/&lt;operation&gt;/&lt;storage&gt;/</c>,
/// and the snapshots are saved in the operation evidence before the path of the requested
/// database's snapshot is reported as the backup.
/// </summary>
internal sealed class InstalledBundleSnapshotRunner : IPosBackupProcessRunner
{
    private readonly MachineDataPaths paths;
    private readonly IReadOnlyList<InstalledStorageTarget> owners;
    private readonly IReadOnlyList<StorageInspection> observed;
    private readonly IReadOnlyList<BinaryStorageMigrationInfo> targetStorages;
    private readonly IInstalledStorageMaintenance maintenance;
    private readonly UpdateOperationEvidenceStore evidenceStore;
    private readonly UpdateOperationEvidence evidence;
    private readonly CancellationToken cancellationToken;

    internal InstalledBundleSnapshotRunner(
        MachineDataPaths paths,
        IReadOnlyList<InstalledStorageTarget> owners,
        IReadOnlyList<StorageInspection> observed,
        IReadOnlyList<BinaryStorageMigrationInfo> targetStorages,
        IInstalledStorageMaintenance maintenance,
        UpdateOperationEvidenceStore evidenceStore,
        UpdateOperationEvidence evidence,
        CancellationToken cancellationToken)
    {
        this.paths = paths ?? throw new ArgumentNullException(nameof(paths));
        this.owners = owners ?? throw new ArgumentNullException(nameof(owners));
        this.observed = observed ?? throw new ArgumentNullException(nameof(observed));
        this.targetStorages = targetStorages ?? throw new ArgumentNullException(nameof(targetStorages));
        this.maintenance = maintenance ?? throw new ArgumentNullException(nameof(maintenance));
        this.evidenceStore = evidenceStore ?? throw new ArgumentNullException(nameof(evidenceStore));
        this.evidence = evidence ?? throw new ArgumentNullException(nameof(evidence));
        this.cancellationToken = cancellationToken;
    }

    /// <summary>
    /// A snapshot whose state no longer verifies against the target catalogue throws; the executor
    /// then reports the backup as failed.
    /// </summary>
    public PosBackupProcessOutput Run(PosBackupRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var snapshots = new List<StorageSnapshot>();
        string? reported = null;
        foreach (var owner in owners)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var inspection = observed.Single(o => o.StorageId == owner.StorageId);
            if (!inspection.Present)
            {
                continue;
            }

            var snapshot = maintenance.Snapshot(owner.MaintenancePath, owner.DatabasePath, owner.StorageId,
                Path.Combine(paths.BackupsDirectory, evidence.OperationId, owner.StorageId));
            InstalledStorageTargets.Verify(new StorageInspection(owner.StorageId, true, snapshot.State), owner,
                targetStorages.Single(s => s.StorageId == owner.StorageId));

            snapshots.Add(snapshot);
            if (string.Equals(owner.DatabasePath, request.DatabasePath, StringComparison.OrdinalIgnoreCase))
            {
                reported = snapshot.Path;
            }
        }

        evidenceStore.Save(evidence with { Snapshots = snapshots });
        return new PosBackupProcessOutput(false, 0, reported ?? string.Empty);
    }
}
