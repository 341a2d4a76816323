/*
 * Maps a release manifest to the databases it installs and checks an inspection of one of them
 * against the migrations a binary ships. Create yields the targets, each pairing a database path
 * with a maintenance executable under the release directory. Verify then throws
 * InvalidDataException with one shared code on any mismatch.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Prirelix.Edge.Service.Releases;

namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// JSON uses snake_case names; all four fields must be present and extra members are rejected.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record StorageSnapshot([property: JsonPropertyName("state"), JsonRequired] StorageMigrationState State, [property: JsonPropertyName("path"), JsonRequired] string Path, [property: JsonPropertyName("size_bytes"), JsonRequired] long SizeBytes, [property: JsonPropertyName("sha256"), JsonRequired] string SHA256);

internal sealed record InstalledStorageTarget(string StorageId, string DatabasePath, string MaintenancePath, bool Required);

internal static class InstalledStorageTargets {
    internal static IReadOnlyList<InstalledStorageTarget> Create(Prirelix.Edge.Service.Hosting.MachineDataPaths paths, string releaseDirectory, Prirelix.Edge.Contracts.Releases.ReleaseManifestV1 manifest) {
        var result = new List<InstalledStorageTarget>();
        foreach (var artifact in manifest.Artifacts) {
            if (artifact.Component == "pos-edge") {
                var maintenance = Path.Combine(releaseDirectory, "modules", "Prirelix.Edge.Backend", "Prirelix.Edge.Backend.SqliteMaintenance.exe");
                // A "pos-edge" artifact adds two targets sharing one maintenance executable, and
                // only the backend database is marked Required.
                result.Add(new InstalledStorageTarget("pos-backend", paths.PosEdgeDatabasePath, maintenance, true));
                result.Add(new InstalledStorageTarget("edge-guests", Path.Combine(paths.PosEdgeDataDirectory, "guests.db"), maintenance, false));
            } else if (artifact.Component == "windows-printers") result.Add(new InstalledStorageTarget("windows-printers", paths.WindowsPrintersDatabasePath, Path.Combine(releaseDirectory, "modules", "Prirelix.Edge.Adapter.Windows", "Prirelix.Edge.Adapter.Windows.SqliteMaintenance.exe"), false));
        }
        return result;
    }
    internal static void Verify(StorageInspection inspection, InstalledStorageTarget owner, BinaryStorageMigrationInfo target, bool requireCurrent = false) {
        if (inspection.StorageId != owner.StorageId) throw new InvalidDataException("edge.update.databaseProofInvalid");
        // A missing database passes only if it is optional, carries no recorded state and the
        // caller does not demand it be current.
        if (!inspection.Present) { if (owner.Required || inspection.State is not null || requireCurrent) throw new InvalidDataException("edge.update.databaseProofInvalid"); return; }
        var state = inspection.State ?? throw new InvalidDataException("edge.update.databaseProofInvalid");
        // The plan must aim at the binary's highest version. Applied versions must be unique and
        // appear in the same order as the plan's AppliedVersions. Each applied entry must match
        // some shipped migration on version, checksum and policy.
        if (state.Plan.StorageID != owner.StorageId || state.Plan.TargetVersion != target.MaxVersion || state.Plan.AppliedVersions is null || state.Applied is null || state.Applied.Select(x => x.Version).Distinct().Count() != state.Applied.Count || !state.Plan.AppliedVersions.SequenceEqual(state.Applied.Select(x => x.Version)) || state.Applied.Any(a => !target.Migrations.Any(t => a.Version == t.Version && a.Checksum == t.Checksum && a.Policy == t.Policy))) throw new InvalidDataException("edge.update.databaseProofInvalid");
        var combined = state.Applied.Concat(state.Plan.Pending ?? []).OrderBy(m => m.Version).ToArray();
        // Sorted applied plus pending must equal the shipped list position by position; e.g.
        // applied {1,2}, pending {3} against [1,2,3] passes.
        if (combined.Length != target.Migrations.Count || !combined.Zip(target.Migrations).All(pair => pair.First.Version == pair.Second.Version && pair.First.Checksum == pair.Second.Checksum && pair.First.Policy == pair.Second.Policy)) throw new InvalidDataException("edge.update.databaseProofInvalid");
        // Being current also needs the same engine and marker format, no adoption, and every
        // migration applied.
        if (requireCurrent && (state.MigrationEngine != target.MigrationEngine || state.MarkerFormat != target.MarkerFormat || state.Plan.Adoption || state.Plan.CurrentVersion != target.MaxVersion || state.Applied.Count != target.Migrations.Count)) throw new InvalidDataException("edge.update.databaseProofInvalid");
    }
    /// <summary>
    /// Streams the file and returns lowercase hex.
    /// </summary>
    internal static string Hash(string path) { using var stream = File.OpenRead(path); return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant(); }
}
