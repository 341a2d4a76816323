/*
 * Validates the edge runtime's observed-state document under schema version 1 and converts it to
 * and from UTF-8 JSON. Serialize and Deserialize both run Validate, so a state that breaks the
 * contract is never written and never returned. Each failure is raised as
 * EdgeObservedStateContractException with a reason code. Validate checks the top-level fields and
 * then passes the release and the module list to ValidateRelease and ValidateModules. Those checks
 * rely on the ordinal value sets and the token, commit and timestamp predicates further down.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Runtime;

/// <summary>
/// Unknown JSON properties on a module entry make deserialization fail, and all three properties
/// must be present; the resulting JsonException is reported as InvalidPayload.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record EdgeObservedModuleV1(
    [property: JsonPropertyName("module_id"), JsonRequired] string ModuleId,
    [property: JsonPropertyName("required"), JsonRequired] bool Required,
    [property: JsonPropertyName("state"), JsonRequired] string State);

/// <summary>
/// Wire values that the contract accepts; the sets below compare ordinally, so 'Healthy' is
/// rejected where 'healthy' passes.
/// </summary>
public static class EdgeObservedStateValuesV1
{
    /// <summary>
    /// Must equal the document's SchemaVersion exactly; any other number fails with
    /// UnsupportedSchemaVersion.
    /// </summary>
    public const int SchemaVersion = 1;
    public const string OverallUnknown = "unknown";
    public const string OverallHealthy = "healthy";
    public const string OverallDegraded = "degraded";
    public const string OverallStarting = "starting";
    public const string OverallFailed = "failed";
    public const string ReleaseNotFound = "not_found";
    public const string ReleaseLoaded = "loaded";
    public const string ReleaseCorrupt = "corrupt";
    public const string ModuleNotInstalled = "not_installed";
    public const string ModuleStopped = "stopped";
    public const string ModuleStarting = "starting";
    public const string ModuleHealthy = "healthy";
    public const string ModuleDegraded = "degraded";
    public const string ModuleStopping = "stopping";
    public const string ModuleRestartBackoff = "restart_backoff";
    public const string ModuleFailed = "failed";
    public const string ModuleUpdating = "updating";

    /// <summary>
    /// Some spellings, such as 'healthy' and 'failed', appear in both the overall set and the
    /// module set, but each field is checked only against its own set.
    /// </summary>
    internal static IReadOnlySet<string> OverallStatuses { get; } =
        new HashSet<string>(StringComparer.Ordinal)
        {
            OverallUnknown,
            OverallHealthy,
            OverallDegraded,
            OverallStarting,
            OverallFailed
        };

    internal static IReadOnlySet<string> ReleaseStatuses { get; } =
        new HashSet<string>(StringComparer.Ordinal)
        {
            ReleaseNotFound,
            ReleaseLoaded,
            ReleaseCorrupt
        };

    internal static IReadOnlySet<string> ModuleStates { get; } =
        new HashSet<string>(StringComparer.Ordinal)
        {
            ModuleNotInstalled,
            ModuleStopped,
            ModuleStarting,
            ModuleHealthy,
            ModuleDegraded,
            ModuleStopping,
            ModuleRestartBackoff,
            ModuleFailed,
            ModuleUpdating
        };
}

public sealed class EdgeObservedStateContractException(EdgeObservedStateContractFailureReason reason)
    : Exception("edge.observedState.contractFailure")
{
    public EdgeObservedStateContractFailureReason Reason { get; } = reason;
}

public static class EdgeObservedStateJson
{
    private const string TimestampFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";
    private const int MaximumTokenLength = 256;

    private static readonly JsonSerializerOptions Options = JsonSerializerOptions.Strict;

    public static byte[] Serialize(EdgeObservedStateV1 state)
    {
        // Validation runs before serialization, so an invalid state raises its specific reason and
        // no bytes are produced.
        Validate(state);
        try
        {
            return JsonSerializer.SerializeToUtf8Bytes(state, Options);
        }
        catch (Exception exception) when (
            exception is JsonException or NotSupportedException)
        {
            throw Failure(EdgeObservedStateContractFailureReason.InvalidPayload);
        }
    }

    public static EdgeObservedStateV1 Deserialize(ReadOnlySpan<byte> utf8Json)
    {
        // Empty input and a leading UTF-8 byte order mark are both rejected before any parsing.
        if (utf8Json.IsEmpty || HasUtf8Bom(utf8Json))
        {
            throw Failure(EdgeObservedStateContractFailureReason.InvalidPayload);
        }

        try
        {
            // A JSON literal null deserializes to a null result, which is reported as
            // InvalidPayload.
            var state = JsonSerializer.Deserialize<EdgeObservedStateV1>(utf8Json, Options)
                ?? throw Failure(EdgeObservedStateContractFailureReason.InvalidPayload);
            Validate(state);
            return state;
        }
        catch (EdgeObservedStateContractException)
        {
            // Reasons raised by Validate pass through unchanged instead of being folded into
            // InvalidPayload.
            throw;
        }
        catch (Exception exception) when (
            exception is JsonException or NotSupportedException)
        {
            throw Failure(EdgeObservedStateContractFailureReason.InvalidPayload);
        }
    }

    private static void Validate(EdgeObservedStateV1 state)
    {
        // The null checks come first so that the member accesses below cannot fault. The order of
        // the checks also decides which reason is reported: version 2 with a bad timestamp gives
        // UnsupportedSchemaVersion.
        if (state is null || state.Service is null || state.ActiveRelease is null ||
            state.Modules is null)
        {
            throw Failure(EdgeObservedStateContractFailureReason.InvalidPayload);
        }

        if (state.SchemaVersion != EdgeObservedStateValuesV1.SchemaVersion)
        {
            throw Failure(EdgeObservedStateContractFailureReason.UnsupportedSchemaVersion);
        }

        if (!IsUtcWholeSecondTimestamp(state.GeneratedAt) ||
            !IsUtcWholeSecondTimestamp(state.Service.BuildTimestamp))
        {
            throw Failure(EdgeObservedStateContractFailureReason.InvalidTimestamp);
        }

        // Product, component, version and runtime must be tokens, while the source commit must be
        // exactly 40 lowercase hex characters.
        if (!IsToken(state.Service.Product) || !IsToken(state.Service.Component) ||
            !IsToken(state.Service.ComponentVersion) || !IsLowerHexCommit(state.Service.SourceCommit) ||
            !IsToken(state.Service.Runtime))
        {
            throw Failure(EdgeObservedStateContractFailureReason.InvalidServiceIdentity);
        }

        if (!EdgeObservedStateValuesV1.OverallStatuses.Contains(state.OverallStatus))
        {
            throw Failure(EdgeObservedStateContractFailureReason.InvalidOverallStatus);
        }

        ValidateRelease(state.ActiveRelease);
        ValidateModules(state.Modules);
    }

    private static void ValidateRelease(EdgeObservedReleaseV1 release)
    {
        if (!EdgeObservedStateValuesV1.ReleaseStatuses.Contains(release.Status))
        {
            throw Failure(EdgeObservedStateContractFailureReason.InvalidRelease);
        }

        // A loaded release must carry a token ReleaseId and a valid ActivatedAt. A not_found or
        // corrupt release must carry neither, so 'corrupt' with a release ID fails.
        if (string.Equals(
            release.Status,
            EdgeObservedStateValuesV1.ReleaseLoaded,
            StringComparison.Ordinal))
        {
            if (!IsToken(release.ReleaseId) ||
                !IsUtcWholeSecondTimestamp(release.ActivatedAt))
            {
                throw Failure(EdgeObservedStateContractFailureReason.InvalidRelease);
            }

            return;
        }

        if (release.ReleaseId is not null || release.ActivatedAt is not null)
        {
            throw Failure(EdgeObservedStateContractFailureReason.InvalidRelease);
        }
    }

    private static void ValidateModules(IReadOnlyList<EdgeObservedModuleV1> modules)
    {
        // Module IDs must be unique under ordinal comparison, so 'cam' and 'Cam' count as
        // different modules; an empty list passes.
        var moduleIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var module in modules)
        {
            // Add doubles as the duplicate check because it returns false for a repeated ID; the
            // Required flag is not inspected.
            if (module is null ||
                !IsToken(module.ModuleId) ||
                !moduleIds.Add(module.ModuleId) ||
                !EdgeObservedStateValuesV1.ModuleStates.Contains(module.State))
            {
                throw Failure(EdgeObservedStateContractFailureReason.InvalidModule);
            }
        }
    }

    /// <summary>
    /// Rejects null, empty and whitespace-only strings, strings longer than 256 UTF-16 units, and
    /// strings containing any control character such as a tab or a newline.
    /// </summary>
    private static bool IsToken(string value) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.Length <= MaximumTokenLength &&
        value.All(static character => !char.IsControl(character));

    /// <summary>
    /// Uppercase hex digits fail, as does any length other than 40.
    /// </summary>
    private static bool IsLowerHexCommit(string value) =>
        value.Length == 40 && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// The exact format allows no fractional seconds and requires a literal trailing Z, so values
    /// with milliseconds or an offset such as +01:00 fail.
    /// </summary>
    private static bool IsUtcWholeSecondTimestamp(string? value) =>
        value is not null &&
        DateTimeOffset.TryParseExact(
            value,
            TimestampFormat,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var parsed) &&
        parsed.Offset == TimeSpan.Zero;

    private static bool HasUtf8Bom(ReadOnlySpan<byte> payload) =>
        payload.Length >= 3 &&
        payload[0] == 0xEF &&
        payload[1] == 0xBB &&
        payload[2] == 0xBF;

    private static EdgeObservedStateContractException Failure(
        EdgeObservedStateContractFailureReason reason) => new(reason);
}
