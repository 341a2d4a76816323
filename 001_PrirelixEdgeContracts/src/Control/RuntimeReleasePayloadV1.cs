using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Control;

/// <summary>Status payload view for the active release currently held by one Edge process.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RuntimeReleasePayloadV1(
    [property: JsonPropertyName("schema_version"), JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("generated_at"), JsonRequired] string GeneratedAt,
    [property: JsonPropertyName("release_loaded"), JsonRequired] bool ReleaseLoaded);
