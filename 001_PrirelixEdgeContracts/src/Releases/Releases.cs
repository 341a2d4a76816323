/*
 * Defines immutable records for a versioned release manifest and a Windows module set, mapped to
 * snake_case JSON keys through System.Text.Json attributes. A manifest holds a list of artifact
 * entries and one compatibility block. Deserialization is strict: each record rejects unknown
 * keys, and a property marked JsonRequired that is missing from the input makes deserialization
 * throw JsonException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Releases;

/// <summary>
/// Every key listed here must be present in the input. An extra key, such as a misspelled one,
/// makes deserialization fail instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ReleaseManifestV1(
    [property: JsonPropertyName("schema_version"), JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("release_id"), JsonRequired] string ReleaseId,
    [property: JsonPropertyName("release_version"), JsonRequired] string ReleaseVersion,
    [property: JsonPropertyName("created_at"), JsonRequired] string CreatedAt,
    [property: JsonPropertyName("source_commit"), JsonRequired] string SourceCommit,
    [property: JsonPropertyName("artifacts"), JsonRequired] IReadOnlyList<ReleaseArtifactV1> Artifacts,
    [property: JsonPropertyName("compatibility"), JsonRequired] ReleaseCompatibilityV1 Compatibility,
    [property: JsonPropertyName("migration_policy"), JsonRequired] string MigrationPolicy);

/// <summary>
/// SignatureRef and SbomRef are nullable but also JsonRequired, so the key must appear and may hold
/// null. The null default on SbomRef does not make the key optional when reading JSON.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ReleaseArtifactV1(
    [property: JsonPropertyName("artifact_id"), JsonRequired] string ArtifactId,
    [property: JsonPropertyName("component"), JsonRequired] string Component,
    [property: JsonPropertyName("component_version"), JsonRequired] string ComponentVersion,
    [property: JsonPropertyName("platform"), JsonRequired] string Platform,
    [property: JsonPropertyName("architecture"), JsonRequired] string Architecture,
    [property: JsonPropertyName("media_type"), JsonRequired] string MediaType,
    [property: JsonPropertyName("uri"), JsonRequired] string Uri,
    [property: JsonPropertyName("sha256"), JsonRequired] string Sha256,
    [property: JsonPropertyName("size_bytes"), JsonRequired] long SizeBytes,
    [property: JsonPropertyName("signature_ref"), JsonRequired] string? SignatureRef,
    [property: JsonPropertyName("sbom_ref"), JsonRequired] string? SbomRef = null);

/// <summary>
/// No key is required here, so an empty object deserializes with every limit left null. Unknown
/// keys still fail.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ReleaseCompatibilityV1(
    [property: JsonPropertyName("minimum_agent_version")] string? MinimumAgentVersion = null,
    [property: JsonPropertyName("minimum_windows_service_version")] string? MinimumWindowsServiceVersion = null,
    [property: JsonPropertyName("minimum_schema_version")] long? MinimumSchemaVersion = null,
    [property: JsonPropertyName("protocol_versions")] IReadOnlyList<string>? ProtocolVersions = null,
    [property: JsonPropertyName("required_capabilities")] IReadOnlyList<string>? RequiredCapabilities = null);

/// <summary>
/// A module set document has its own schema_version and is read under the same strict rules.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record WindowsModuleSetV1(
    [property: JsonPropertyName("schema_version"), JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("modules"), JsonRequired] IReadOnlyList<WindowsModuleV1> Modules);
