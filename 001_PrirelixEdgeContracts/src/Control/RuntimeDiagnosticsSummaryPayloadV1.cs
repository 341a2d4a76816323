using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Control;

/// <summary>Lightweight diagnostics summary payload for the local current-user control surface.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RuntimeDiagnosticsSummaryPayloadV1(
    [property: JsonPropertyName("schema_version"), JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("generated_at"), JsonRequired] string GeneratedAt,
    [property: JsonPropertyName("build"), JsonRequired] RuntimeBuildInfoV1 Build,
    [property: JsonPropertyName("module_count"), JsonRequired] int ModuleCount,
    [property: JsonPropertyName("healthy_module_count"), JsonRequired] int HealthyModuleCount);
