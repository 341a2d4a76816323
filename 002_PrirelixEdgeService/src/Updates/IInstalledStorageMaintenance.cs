using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Security.Principal;

namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Destructive maintenance against the installed database: inspecting it and taking a snapshot of
/// it into a backup directory.
/// </summary>
internal interface IInstalledStorageMaintenance
{
    /// <summary>
    /// Inspection only looks at the database, whereas Snapshot copies it into the backup directory.
    /// </summary>
    StorageInspection Inspect(string executablePath, string databasePath, string storageId);

    /// <summary>
    /// The snapshot is taken into backupDirectory, which preflight checks for writability first.
    /// </summary>
    StorageSnapshot Snapshot(
        string executablePath,
        string databasePath,
        string storageId,
        string backupDirectory);
}
