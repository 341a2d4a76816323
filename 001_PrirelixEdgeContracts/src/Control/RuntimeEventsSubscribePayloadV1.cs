using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Control;

/// <summary>Current-state resynchronization payload delivered when runtime event subscription starts.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RuntimeEventsSubscribePayloadV1(
    [property: JsonPropertyName("schema_version"), JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("generated_at"), JsonRequired] string GeneratedAt,
    [property: JsonPropertyName("generation"), JsonRequired] long Generation,
    [property: JsonPropertyName("modules"), JsonRequired] IReadOnlyList<RuntimeModuleStatusEntryV1> Modules);
