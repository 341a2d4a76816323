/*
 * Defines the version 1 observed-state JSON shape: a top-level record holding service build
 * details, an overall status, the active release and a list of modules. Each record here disallows
 * unmapped members, so System.Text.Json rejects a payload with an unknown property, and any
 * JsonRequired property must be present. Timestamps are kept as strings rather than parsed.
 */
using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Runtime;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record EdgeObservedStateV1(
    [property: JsonPropertyName("schema_version"), JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("generated_at"), JsonRequired] string GeneratedAt,
    [property: JsonPropertyName("service"), JsonRequired] EdgeObservedServiceV1 Service,
    [property: JsonPropertyName("overall_status"), JsonRequired] string OverallStatus,
    [property: JsonPropertyName("active_release"), JsonRequired] EdgeObservedReleaseV1 ActiveRelease,
    [property: JsonPropertyName("modules"), JsonRequired] IReadOnlyList<EdgeObservedModuleV1> Modules);

/// <summary>
/// Carries the same fields as BuildMetadata, but with the build timestamp kept as text.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record EdgeObservedServiceV1(
    [property: JsonPropertyName("product"), JsonRequired] string Product,
    [property: JsonPropertyName("component"), JsonRequired] string Component,
    [property: JsonPropertyName("component_version"), JsonRequired] string ComponentVersion,
    [property: JsonPropertyName("source_commit"), JsonRequired] string SourceCommit,
    [property: JsonPropertyName("build_timestamp"), JsonRequired] string BuildTimestamp,
    [property: JsonPropertyName("runtime"), JsonRequired] string Runtime);

/// <summary>
/// Status is required, but ReleaseId and ActivatedAt lack JsonRequired, so they may be omitted or
/// null.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record EdgeObservedReleaseV1(
    [property: JsonPropertyName("status"), JsonRequired] string Status,
    [property: JsonPropertyName("release_id")] string? ReleaseId,
    [property: JsonPropertyName("activated_at")] string? ActivatedAt);
