/*
 * JSON shape of a status snapshot: a versioned record with a timestamp string, a
 * RuntimeBuildInfoV1, a release flag, three optional release strings and a list of per-component
 * status records. Both records reject unknown members, so a new field must be declared here before
 * it can be read.
 */
using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Control;

/// <summary>
/// The three release strings lack JsonRequired and are nullable, so they may be omitted; nothing
/// here ties them to release_loaded.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RuntimeOverviewPayloadV1(
    [property: JsonPropertyName("schema_version")] [property: JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("generated_at")] [property: JsonRequired] string GeneratedAt,
    [property: JsonPropertyName("service")] [property: JsonRequired] RuntimeBuildInfoV1 Service,
    [property: JsonPropertyName("release_loaded")] [property: JsonRequired] bool ReleaseLoaded,
    [property: JsonPropertyName("release_id")] string? ReleaseId,
    [property: JsonPropertyName("release_version")] string? ReleaseVersion,
    [property: JsonPropertyName("release_source_commit")] string? ReleaseSourceCommit,
    [property: JsonPropertyName("modules")] [property: JsonRequired] IReadOnlyList<RuntimeComponentStatusV1> Modules);

/// <summary>
/// Every member is required; state is a plain string, so any value parses.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RuntimeComponentStatusV1(
    [property: JsonPropertyName("module_id")] [property: JsonRequired] string ModuleId,
    [property: JsonPropertyName("component")] [property: JsonRequired] string Component,
    [property: JsonPropertyName("component_version")] [property: JsonRequired] string ComponentVersion,
    [property: JsonPropertyName("required")] [property: JsonRequired] bool Required,
    [property: JsonPropertyName("state")] [property: JsonRequired] string State);
