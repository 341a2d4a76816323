/*
 * Describes a module restart policy that System.Text.Json reads from JSON; every property is
 * required and unknown members are rejected, so a payload with a missing or extra field fails to
 * deserialize, and the numbers get no range checks here.
 */
#nullable enable

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Releases;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record WindowsModuleRestartV1(
    [property: JsonPropertyName("policy"), JsonRequired]
    string Policy,

    [property: JsonPropertyName("min_backoff_seconds"), JsonRequired]
    int MinimumBackoffSeconds,

    [property: JsonPropertyName("max_backoff_seconds"), JsonRequired]
    int MaximumBackoffSeconds,

    [property: JsonPropertyName("max_restarts"), JsonRequired]
    int MaximumRestarts,

    [property: JsonPropertyName("window_seconds"), JsonRequired]
    int WindowSeconds);
