/*
 * Holds a settings document as versioned JSON, read and written through System.Text.Json, with
 * snake_case wire names mapped onto PascalCase record properties. Deserialization binds through
 * the positional constructor, so each JSON field fills the parameter of the same CLR name.
 * Durations and intervals travel as plain strings and counts as ints, and nothing here parses,
 * formats or range-checks them. Callers must check values such as a zero or negative batch size
 * themselves.
 */
using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Control;

/// <summary>
/// Any JSON property outside the listed names makes deserialization throw a JsonException instead
/// of being dropped. Each absent JsonRequired property throws too, so a payload must carry exactly
/// these keys. JsonRequired checks only that a key is present: an explicit JSON null for a string
/// field still deserializes unless the serializer options enforce nullable annotations.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCoreSettingsV1(
    [property: JsonPropertyName("http_address")]
    [property: JsonRequired]
    string HttpAddress,

    [property: JsonPropertyName("log_level")]
    [property: JsonRequired]
    string LogLevel,

    [property: JsonPropertyName("advertised_url")]
    [property: JsonRequired]
    string AdvertisedUrl,

    [property: JsonPropertyName("cloud_sync_url")]
    [property: JsonRequired]
    string CloudSyncUrl,

    [property: JsonPropertyName("sync_sender_enabled")]
    [property: JsonRequired]
    bool SyncSenderEnabled,

    [property: JsonPropertyName("sync_sender_id")]
    [property: JsonRequired]
    string SyncSenderId,

    [property: JsonPropertyName("sync_sender_batch_size")]
    [property: JsonRequired]
    int SyncSenderBatchSize,

    [property: JsonPropertyName("sync_sender_poll_interval")]
    [property: JsonRequired]
    string SyncSenderPollInterval,

    [property: JsonPropertyName("sync_sender_emergency_pending_threshold")]
    [property: JsonRequired]
    int SyncSenderEmergencyPendingThreshold,

    [property: JsonPropertyName("sync_sender_cloud_package_burst_threshold")]
    [property: JsonRequired]
    int SyncSenderCloudPackageBurstThreshold,

    [property: JsonPropertyName("sync_sender_cloud_pull_interval")]
    [property: JsonRequired]
    string SyncSenderCloudPullInterval,

    [property: JsonPropertyName("sync_sender_reclaim_after")]
    [property: JsonRequired]
    string SyncSenderReclaimAfter,

    [property: JsonPropertyName("sync_sender_send_timeout")]
    [property: JsonRequired]
    string SyncSenderSendTimeout,

    [property: JsonPropertyName("recipe_suggestion_max_time_delta_minutes")]
    [property: JsonRequired]
    int RecipeSuggestionMaxTimeDeltaMinutes,

    [property: JsonPropertyName("provisioning_poll_interval")]
    [property: JsonRequired]
    string ProvisioningPollInterval,

    [property: JsonPropertyName("license_server_url")]
    [property: JsonRequired]
    string LicenseServerUrl,

    [property: JsonPropertyName("terminal_name")]
    [property: JsonRequired]
    string TerminalName,

    [property: JsonPropertyName("adapter_listen_address")]
    [property: JsonRequired]
    string AdapterListenAddress,

    [property: JsonPropertyName("windows_printers_adapter_enabled")]
    [property: JsonRequired]
    bool WindowsPrintersAdapterEnabled,

    [property: JsonPropertyName("print_worker_enabled")]
    [property: JsonRequired]
    bool PrintWorkerEnabled,

    [property: JsonPropertyName("print_worker_id")]
    [property: JsonRequired]
    string PrintWorkerId,

    [property: JsonPropertyName("print_worker_poll_interval")]
    [property: JsonRequired]
    string PrintWorkerPollInterval,

    [property: JsonPropertyName("print_worker_send_timeout")]
    [property: JsonRequired]
    string PrintWorkerSendTimeout);
