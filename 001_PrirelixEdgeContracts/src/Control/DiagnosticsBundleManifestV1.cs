/*
 * Defines the System.Text.Json contract for a diagnostics bundle manifest, whose top-level record
 * nests build info, module statuses, resource facts, two release summaries and a list of log file
 * entries. Every record rejects JSON properties it does not map, so an extra or misspelled key
 * makes deserialization throw instead of being dropped. Properties marked JsonRequired must be
 * present in the input, or deserialization fails.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Control;

/// <summary>
/// Only outcome is required; release_id and activated_at may be omitted, and they then deserialize
/// as null. ActivatedAt is kept as a raw string and is not parsed as a date.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ReleaseIdentitySummaryV1(
    [property: JsonPropertyName("outcome")][property: JsonRequired] string Outcome,
    [property: JsonPropertyName("release_id")] string? ReleaseId,
    [property: JsonPropertyName("activated_at")] string? ActivatedAt);

/// <summary>
/// source_bytes is a long while included_bytes is an int, so the included count must fit in Int32
/// range even when the source file is larger.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DiagnosticsRecentLogFileV1(
    [property: JsonPropertyName("file_name")][property: JsonRequired] string FileName,
    [property: JsonPropertyName("source_bytes")][property: JsonRequired] long SourceBytes,
    [property: JsonPropertyName("included_bytes")][property: JsonRequired] int IncludedBytes,
    [property: JsonPropertyName("truncated")][property: JsonRequired] bool Truncated);

/// <summary>
/// Each key is required but nullable, so the JSON must contain all four keys, though any of them
/// may be null, as in "data_root_free_bytes": null.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DiagnosticsResourceFactsV1(
    [property: JsonPropertyName("data_root_total_bytes")][property: JsonRequired] long? DataRootTotalBytes,
    [property: JsonPropertyName("data_root_free_bytes")][property: JsonRequired] long? DataRootFreeBytes,
    [property: JsonPropertyName("physical_memory_total_bytes")][property: JsonRequired] long? PhysicalMemoryTotalBytes,
    [property: JsonPropertyName("physical_memory_in_use_bytes")][property: JsonRequired] long? PhysicalMemoryInUseBytes);

/// <summary>
/// GeneratedAt stays a string, and the list properties are required keys, so an empty array is
/// accepted but an omitted key is not.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DiagnosticsBundleManifestV1(
    [property: JsonPropertyName("schema_version")][property: JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("bundle_id")][property: JsonRequired] string BundleId,
    [property: JsonPropertyName("generated_at")][property: JsonRequired] string GeneratedAt,
    [property: JsonPropertyName("overall_status")][property: JsonRequired] string OverallStatus,
    [property: JsonPropertyName("build")][property: JsonRequired] RuntimeBuildInfoV1 Build,
    [property: JsonPropertyName("release_loaded")][property: JsonRequired] bool ReleaseLoaded,
    [property: JsonPropertyName("modules")][property: JsonRequired] IReadOnlyList<RuntimeModuleStatusEntryV1> Modules,
    [property: JsonPropertyName("os_description")][property: JsonRequired] string OsDescription,
    [property: JsonPropertyName("resource_facts")][property: JsonRequired] DiagnosticsResourceFactsV1 ResourceFacts,
    [property: JsonPropertyName("active_release")][property: JsonRequired] ReleaseIdentitySummaryV1 ActiveRelease,
    [property: JsonPropertyName("previous_release")][property: JsonRequired] ReleaseIdentitySummaryV1 PreviousRelease,
    [property: JsonPropertyName("recent_logs")][property: JsonRequired] IReadOnlyList<DiagnosticsRecentLogFileV1> RecentLogs,
    [property: JsonPropertyName("included_sections")][property: JsonRequired] IReadOnlyList<string> IncludedSections);
