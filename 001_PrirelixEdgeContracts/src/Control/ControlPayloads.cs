using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Control;

/// <summary>
/// Runtime summary payload for the restart success response.
/// </summary>
/// <param name="SchemaVersion">Payload schema version.</param>
/// <param name="GeneratedAt">ISO 8601 UTC generation time.</param>
/// <param name="OverallStatus">Runtime health status.</param>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RuntimeRestartPayloadV1(
    [property: JsonPropertyName("schema_version"), JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("generated_at"), JsonRequired] string GeneratedAt,
    [property: JsonPropertyName("overall_status"), JsonRequired] string OverallStatus);

/// <summary>
/// Request payload for module restart.
/// </summary>
/// <param name="ModuleId">Module identifier.</param>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ModuleRestartRequestPayloadV1(
    [property: JsonPropertyName("module_id"), JsonRequired] string ModuleId);

/// <summary>
/// Module restart success response payload.
/// </summary>
/// <param name="SchemaVersion">Payload schema version.</param>
/// <param name="GeneratedAt">ISO 8601 UTC generation time.</param>
/// <param name="ModuleId">Module identifier.</param>
/// <param name="State">Post-restart module state.</param>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ModuleRestartPayloadV1(
    [property: JsonPropertyName("schema_version"), JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("generated_at"), JsonRequired] string GeneratedAt,
    [property: JsonPropertyName("module_id"), JsonRequired] string ModuleId,
    [property: JsonPropertyName("state"), JsonRequired] string State);

/// <summary>
/// Diagnostics bundle payload for the collect success response.
/// </summary>
/// <param name="SchemaVersion">Payload schema version.</param>
/// <param name="GeneratedAt">ISO 8601 UTC generation time.</param>
/// <param name="BundleId">Generated bundle identifier.</param>
/// <param name="FileName">Bundle file name.</param>
/// <param name="ModuleCount">Number of modules in the bundle.</param>
/// <param name="HealthyModuleCount">Number of healthy modules.</param>
/// <param name="IncludedSections">Sections included in the bundle.</param>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RuntimeDiagnosticsCollectPayloadV1(
    [property: JsonPropertyName("schema_version"), JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("generated_at"), JsonRequired] string GeneratedAt,
    [property: JsonPropertyName("bundle_id"), JsonRequired] string BundleId,
    [property: JsonPropertyName("file_name"), JsonRequired] string FileName,
    [property: JsonPropertyName("module_count"), JsonRequired] int ModuleCount,
    [property: JsonPropertyName("healthy_module_count"), JsonRequired] int HealthyModuleCount,
    [property: JsonPropertyName("included_sections"), JsonRequired] IReadOnlyList<string> IncludedSections);
