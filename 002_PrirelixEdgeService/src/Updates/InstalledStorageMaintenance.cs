using System.Text.Json;
using Prirelix.Edge.Service.Releases;

namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// One storage as its maintenance tool found it. A missing database is Present false with no
/// State.
/// </summary>
internal sealed record StorageInspection(string StorageId, bool Present, StorageMigrationState? State);

/// <summary>
/// The migration marker of a present storage: the plan towards the tool's own catalogue, the
/// migrations already applied, and the engine and marker format that recorded them.
/// </summary>
internal sealed record StorageMigrationState(
    StorageMigrationPlan Plan,
    IReadOnlyList<BinaryMigrationInfoEntry>? Applied,
    string MigrationEngine,
    string MarkerFormat);

/// <summary>
/// Drives a module's <c>*.SqliteMaintenance.exe</c>. Its command line:
/// <c>inspect --database &lt;db&gt; --storage &lt;id&gt;</c> prints a StorageInspection as JSON;
/// <c>snapshot --database &lt;db&gt; --storage &lt;id&gt; --output &lt;dir&gt;</c> copies the database
/// into the directory and prints a StorageSnapshot as JSON; <c>update-ready --database &lt;db&gt;</c>
/// exits 0 only when the database is at a safe point for an update. Any other exit code fails.
/// </summary>
internal sealed class InstalledStorageMaintenance : IInstalledStorageMaintenance
{
    private static readonly TimeSpan InspectTimeout = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan SnapshotTimeout = TimeSpan.FromMinutes(5);

    public StorageInspection Inspect(string executablePath, string databasePath, string storageId) =>
        RunJson<StorageInspection>(executablePath, ["inspect", "--database", databasePath, "--storage", storageId], InspectTimeout);

    public StorageSnapshot Snapshot(string executablePath, string databasePath, string storageId, string backupDirectory)
    {
        Directory.CreateDirectory(backupDirectory);
        return RunJson<StorageSnapshot>(executablePath,
            ["snapshot", "--database", databasePath, "--storage", storageId, "--output", backupDirectory], SnapshotTimeout);
    }

    /// <summary>
    /// False when the tool says no, cannot be started, or does not answer in time.
    /// </summary>
    internal static bool IsUpdateReady(string maintenanceExecutablePath, string databasePath)
    {
        try
        {
            var output = PosSafeBackupProcessRunner.RunTool(maintenanceExecutablePath, ["update-ready", "--database", databasePath], InspectTimeout);
            return !output.TimedOut && output.ExitCode == 0;
        }
        catch (Exception exception) when (exception is not (OutOfMemoryException or StackOverflowException or AccessViolationException))
        {
            return false;
        }
    }

    private static T RunJson<T>(string executablePath, string[] arguments, TimeSpan timeout) where T : class
    {
        var output = PosSafeBackupProcessRunner.RunTool(executablePath, arguments, timeout);
        if (output.TimedOut || output.ExitCode != 0)
        {
            throw new InvalidDataException("edge.update.maintenanceToolFailed");
        }

        return JsonSerializer.Deserialize<T>(output.StandardOutput, JsonSerializerOptions.Strict)
            ?? throw new InvalidDataException("edge.update.maintenanceToolFailed");
    }
}
