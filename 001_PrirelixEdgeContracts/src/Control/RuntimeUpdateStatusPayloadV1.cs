using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Control;

/// <summary>Status payload view for one Edge process's update state machine.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RuntimeUpdateStatusPayloadV1(
    [property: JsonPropertyName("schema_version"), JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("generated_at"), JsonRequired] string GeneratedAt,
    [property: JsonPropertyName("update_state"), JsonRequired] string UpdateState);
