using System.Text.Json.Serialization;

namespace Prirelix.Edge.Service.Releases;

/// <summary>
/// The migration catalogue a module executable reports, and the migration-info.json packed beside
/// it in the module's artifact.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record BinaryMigrationInfo([property: JsonRequired] IReadOnlyList<BinaryStorageMigrationInfo> Storages);

/// <summary>
/// One storage (database) of a module: its migration engine and marker format, the highest
/// version and every shipped migration in version order.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record BinaryStorageMigrationInfo(
    [property: JsonRequired] string StorageId,
    [property: JsonRequired] string MigrationEngine,
    [property: JsonRequired] string MarkerFormat,
    [property: JsonRequired] long MaxVersion,
    [property: JsonRequired] IReadOnlyList<BinaryMigrationInfoEntry> Migrations);

/// <summary>
/// One migration: its version, the checksum of its script and its rollback policy, e.g.
/// "forward-only".
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record BinaryMigrationInfoEntry([property: JsonRequired] long Version, [property: JsonRequired] string Checksum, [property: JsonRequired] string Policy);
