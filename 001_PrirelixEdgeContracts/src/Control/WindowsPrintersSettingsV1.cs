/*
 * Holds a small versioned JSON settings document with three required string fields mapped from
 * snake_case names.
 */
using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Control;

/// <summary>
/// Unknown or missing keys make deserialization throw a JsonException.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record WindowsPrintersSettingsV1(
    [property: JsonPropertyName("mode")]
    [property: JsonRequired]
    string Mode,

    [property: JsonPropertyName("core_address")]
    [property: JsonRequired]
    string CoreAddress,

    [property: JsonPropertyName("instance_id")]
    [property: JsonRequired]
    string InstanceId);
