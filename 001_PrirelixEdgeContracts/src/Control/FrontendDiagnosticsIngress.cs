/*
 * Request and response JSON contracts: a versioned payload carrying one envelope string, and a
 * versioned result with a single acceptance flag.
 */
using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Control;

/// <summary>
/// Reading JSON with an unknown member, or without either required member, throws, so a parsed
/// payload always has both fields.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FrontendDiagnosticsIngressPayloadV1(
    [property: JsonPropertyName("schema_version")] [property: JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("envelope")] [property: JsonRequired] string Envelope);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FrontendDiagnosticsIngressResultV1(
    [property: JsonPropertyName("schema_version")] [property: JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("accepted")] [property: JsonRequired] bool Accepted);
