/*
 * Defines the version-1 JSON shapes for control payloads: applying runtime settings, reporting
 * runtime status with build details, and listing module states. Each record maps snake_case names,
 * marks every property JsonRequired and disallows unmapped members, so System.Text.Json
 * deserialization throws on a missing or unknown field instead of defaulting or dropping it.
 */
using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Control;

/// <summary>
/// RestartStatus and GeneratedAt are plain strings, so no status value or timestamp format is
/// checked while deserializing.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RuntimeSettingsApplyPayloadV1(
    [property: JsonPropertyName("schema_version"), JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("generated_at"), JsonRequired] string GeneratedAt,
    [property: JsonPropertyName("restart_status"), JsonRequired] string RestartStatus,
    [property: JsonPropertyName("settings"), JsonRequired] RuntimeSettingsPayloadV1 Settings);

/// <summary>
/// ModuleCount is a separate field, and nothing in these records ties it to the length of a modules
/// list.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RuntimeStatusPayloadV1(
    [property: JsonPropertyName("schema_version"), JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("generated_at"), JsonRequired] string GeneratedAt,
    [property: JsonPropertyName("overall_status"), JsonRequired] string OverallStatus,
    [property: JsonPropertyName("module_count"), JsonRequired] int ModuleCount,
    [property: JsonPropertyName("build"), JsonRequired] RuntimeBuildInfoV1 Build);

/// <summary>
/// The Disallow rule holds at this nested level too, so an unknown field inside "build" makes the
/// whole status payload fail.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RuntimeBuildInfoV1(
    [property: JsonPropertyName("product"), JsonRequired] string Product,
    [property: JsonPropertyName("component"), JsonRequired] string Component,
    [property: JsonPropertyName("component_version"), JsonRequired] string ComponentVersion,
    [property: JsonPropertyName("source_commit"), JsonRequired] string SourceCommit,
    [property: JsonPropertyName("build_timestamp"), JsonRequired] string BuildTimestamp,
    [property: JsonPropertyName("runtime"), JsonRequired] string Runtime);

/// <summary>
/// JsonRequired only demands that "modules" be present; an empty array is accepted and gives zero
/// entries.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RuntimeModulesListPayloadV1(
    [property: JsonPropertyName("schema_version"), JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("generated_at"), JsonRequired] string GeneratedAt,
    [property: JsonPropertyName("modules"), JsonRequired] IReadOnlyList<RuntimeModuleStatusEntryV1> Modules);

/// <summary>
/// State is free text, so any module state string is accepted.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RuntimeModuleStatusEntryV1(
    [property: JsonPropertyName("module_id"), JsonRequired] string ModuleId,
    [property: JsonPropertyName("required"), JsonRequired] bool Required,
    [property: JsonPropertyName("state"), JsonRequired] string State);
