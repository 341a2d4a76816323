using Prirelix.Edge.Service.Releases;

namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Marks a readiness checker that must run before every commit, whatever the POS core module's
/// start outcome, because it also proves the storages.
/// </summary>
internal interface IStorageCommitReadinessChecker
{
}

/// <summary>
/// Readiness of an installed-bundle update: the POS core answers (when the bundle has one), and
/// every storage is now current with the target catalogue. A storage may stay absent only when it
/// is optional and was absent at inspection and still is.
/// </summary>
internal sealed class InstalledBundleReadiness : IPosCoreReadinessChecker, IStorageCommitReadinessChecker
{
    private readonly IReadOnlyList<InstalledStorageTarget> owners;
    private readonly IReadOnlyList<BinaryStorageMigrationInfo> targetStorages;
    private readonly IReadOnlyList<StorageInspection> observed;
    private readonly IInstalledStorageMaintenance maintenance;
    private readonly IPosCoreReadinessChecker inner;
    private readonly bool hasPosCoreModule;

    internal InstalledBundleReadiness(
        IReadOnlyList<InstalledStorageTarget> owners,
        IReadOnlyList<BinaryStorageMigrationInfo> targetStorages,
        IReadOnlyList<StorageInspection> observed,
        IInstalledStorageMaintenance maintenance,
        IPosCoreReadinessChecker inner,
        bool hasPosCoreModule)
    {
        this.owners = owners ?? throw new ArgumentNullException(nameof(owners));
        this.targetStorages = targetStorages ?? throw new ArgumentNullException(nameof(targetStorages));
        this.observed = observed ?? throw new ArgumentNullException(nameof(observed));
        this.maintenance = maintenance ?? throw new ArgumentNullException(nameof(maintenance));
        this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
        this.hasPosCoreModule = hasPosCoreModule;
    }

    /// <summary>
    /// A storage that fails to verify reports not ready rather than throwing, so the activation
    /// driver journals the failure.
    /// </summary>
    public async Task<bool> CheckAsync(CancellationToken cancellationToken)
    {
        if (hasPosCoreModule && !await inner.CheckAsync(cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        try
        {
            foreach (var owner in owners)
            {
                var now = maintenance.Inspect(owner.MaintenancePath, owner.DatabasePath, owner.StorageId);
                var before = observed.Single(o => o.StorageId == owner.StorageId);
                InstalledStorageTargets.Verify(now, owner, targetStorages.Single(s => s.StorageId == owner.StorageId),
                    owner.Required || before.Present || now.Present);
            }

            return true;
        }
        catch (Exception exception) when (exception is not (OutOfMemoryException or StackOverflowException or AccessViolationException))
        {
            return false;
        }
    }
}
