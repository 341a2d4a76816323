/*
 * Maps a versioned runtime settings document that carries `schema_version`, a `generated_at`
 * string, and separate `pos_core` and `windows_printers` sections.
 */
using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Control;

/// <summary>
/// Unknown top-level keys and any missing section make deserialization throw.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RuntimeSettingsPayloadV1(
    [property: JsonPropertyName("schema_version")][property: JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("generated_at")][property: JsonRequired] string GeneratedAt,
    [property: JsonPropertyName("pos_core")][property: JsonRequired] PosCoreSettingsV1 PosCore,
    [property: JsonPropertyName("windows_printers")][property: JsonRequired] WindowsPrintersSettingsV1 WindowsPrinters);
