namespace Prirelix.Edge.Host.Shell;

/// <summary>
/// Each value names a native screen the host can show instead of the web app while starting,
/// updating or failing.
/// </summary>
public enum NativeScreenState
{
    StartingPos,
    PosRuntimeUnavailable,
    PosRuntimeDegraded,
    UpdateStaged,
    UpdateInProgress,
    RollbackInProgress,
    RepairRequired,
    WebViewUnavailable,
    InsufficientDiskSpace,
    InstallationDataMigrationRequired
}
