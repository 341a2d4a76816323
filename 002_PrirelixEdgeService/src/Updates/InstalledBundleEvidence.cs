/*
 * Holds what is recorded about one installed bundle: origin, data root, operation and release ids,
 * hashes, files, source and target storages with their inspections, and the migration policy.
 */
using Prirelix.Edge.Contracts;
using Prirelix.Edge.Service.Releases;

namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// A null RemoteCommand is left out of the written JSON entirely.
/// </summary>
internal sealed record InstalledBundleEvidence(
    string Origin,
    string DataRoot,
    string OperationId,
    string SourceReleaseId,
    string TargetReleaseId,
    string ManifestSHA256,
    string ModuleSetSHA256,
    IReadOnlyDictionary<string, string> Files,
    IReadOnlyList<BinaryStorageMigrationInfo> TargetStorages,
    IReadOnlyList<BinaryStorageMigrationInfo> SourceStorages,
    IReadOnlyList<StorageInspection> InspectedStorages,
    string MigrationPolicy,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    RemoteCommandState? RemoteCommand = null);
