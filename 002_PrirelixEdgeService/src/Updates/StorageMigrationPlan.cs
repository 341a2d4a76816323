/*
 * Models one storage's migration plan for JSON, with every property required and unknown JSON
 * members rejected, so a partial or extended plan fails to deserialize.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Prirelix.Edge.Service.Releases;

namespace Prirelix.Edge.Service.Updates;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record StorageMigrationPlan([property: JsonRequired] string StorageID, [property: JsonRequired] long CurrentVersion, [property: JsonRequired] long TargetVersion, [property: JsonRequired] bool Adoption, [property: JsonRequired] IReadOnlyList<long> AppliedVersions, [property: JsonRequired] IReadOnlyList<BinaryMigrationInfoEntry> Pending);
