/*
 * Defines the JSON contract for one Windows module in a release: its identity, launch settings and
 * dependencies, plus nested health, shutdown and restart settings. Health takes one of two shapes,
 * chosen by a "type" discriminator. Each concrete record rejects JSON members it does not map, and
 * any property marked required fails deserialization when absent, so one extra or missing field
 * stops the whole module from loading.
 */
using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Releases;

/// <summary>
/// A "type" of "http" yields WindowsModuleHttpHealthV1 and "process" yields
/// WindowsModuleProcessHealthV1; serializing any other derived type throws rather than falling back
/// to the base.
/// </summary>
[JsonPolymorphic(
    TypeDiscriminatorPropertyName = "type",
    UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization)]
[JsonDerivedType(typeof(WindowsModuleHttpHealthV1), "http")]
[JsonDerivedType(typeof(WindowsModuleProcessHealthV1), "process")]
public abstract record WindowsModuleHealthV1;

/// <summary>
/// The timing fields have no range checks here, so zero or negative values pass deserialization.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record WindowsModuleHttpHealthV1(
    [property: JsonPropertyName("url")]
    [property: JsonRequired]
    string Url,

    [property: JsonPropertyName("startup_timeout_seconds")]
    [property: JsonRequired]
    int StartupTimeoutSeconds,

    [property: JsonPropertyName("stabilization_seconds")]
    [property: JsonRequired]
    int StabilizationSeconds,

    [property: JsonPropertyName("interval_seconds")]
    [property: JsonRequired]
    int IntervalSeconds,

    [property: JsonPropertyName("request_timeout_seconds")]
    [property: JsonRequired]
    int RequestTimeoutSeconds,

    [property: JsonPropertyName("failure_threshold")]
    [property: JsonRequired]
    int FailureThreshold) : WindowsModuleHealthV1;

/// <summary>
/// Sending "url", "interval_seconds" or other HTTP-only fields here fails because unmapped members
/// are disallowed.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record WindowsModuleProcessHealthV1(
    [property: JsonPropertyName("startup_timeout_seconds")]
    [property: JsonRequired]
    int StartupTimeoutSeconds,

    [property: JsonPropertyName("stabilization_seconds")]
    [property: JsonRequired]
    int StabilizationSeconds) : WindowsModuleHealthV1;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record WindowsModuleShutdownV1(
    [property: JsonPropertyName("mode")]
    [property: JsonRequired]
    string Mode,

    [property: JsonPropertyName("timeout_seconds")]
    [property: JsonRequired]
    int TimeoutSeconds);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record WindowsModuleV1
{
    /// <summary>
    /// Deserialization binds each parameter to the property whose name matches it ignoring case, so
    /// a parameter renamed out of step with its property breaks this constructor.
    /// </summary>
    [JsonConstructor]
    public WindowsModuleV1(
        string id,
        string artifactId,
        bool required,
        string entrypoint,
        string workingDirectory,
        WindowsModuleHealthV1 health,
        WindowsModuleShutdownV1 shutdown,
        WindowsModuleRestartV1 restart,
        IReadOnlyList<string> dependencies,
        IReadOnlyList<string>? arguments = null)
    {
        Id = id;
        ArtifactId = artifactId;
        Required = required;
        Entrypoint = entrypoint;
        WorkingDirectory = workingDirectory;
        Health = health;
        Shutdown = shutdown;
        Restart = restart;
        Dependencies = dependencies;
        // Both an absent and a null "arguments" arrive as null and become an empty list.
        Arguments = arguments ?? [];
    }

    [JsonPropertyName("id")]
    [JsonRequired]
    public string Id { get; init; }

    [JsonPropertyName("artifact_id")]
    [JsonRequired]
    public string ArtifactId { get; init; }

    [JsonPropertyName("required")]
    [JsonRequired]
    public bool Required { get; init; }

    [JsonPropertyName("entrypoint")]
    [JsonRequired]
    public string Entrypoint { get; init; }

    [JsonPropertyName("working_directory")]
    [JsonRequired]
    public string WorkingDirectory { get; init; }

    [JsonPropertyName("health")]
    [JsonRequired]
    public WindowsModuleHealthV1 Health { get; init; }

    [JsonPropertyName("shutdown")]
    [JsonRequired]
    public WindowsModuleShutdownV1 Shutdown { get; init; }

    [JsonPropertyName("restart")]
    [JsonRequired]
    public WindowsModuleRestartV1 Restart { get; init; }

    [JsonPropertyName("dependencies")]
    [JsonRequired]
    public IReadOnlyList<string> Dependencies { get; init; }

    /// <summary>
    /// This is the only member not marked required.
    /// </summary>
    [JsonPropertyName("arguments")]
    public IReadOnlyList<string> Arguments { get; init; }
}
