/*
 * Decides whether a release fits a target machine and whether it can be rolled back directly.
 * Evaluate runs its checks in a fixed order and returns the first failure reason. The order is:
 * null input, contract validation, target shape, each module's artifact platform and architecture,
 * minimum agent and service versions, schema version, then protocol and capability sets.
 * EvaluateRollback validates the manifest alone and maps its migration policy to a rollback
 * disposition.
 */
using System.Collections.Immutable;
using Prirelix.Edge.Contracts.Releases;

namespace Prirelix.Edge.Service.Releases;

/// <summary>
/// Platform and Architecture are compared ordinally, so case differences count as mismatches.
/// </summary>
internal sealed record ReleaseCompatibilityTarget(
    string Platform,
    string Architecture,
    ReleaseRuntimeCompatibility Runtime);

internal static class ReleaseCompatibilityEvaluator
{
    internal static ReleaseCompatibilityEvaluation Evaluate(
        ReleaseManifestV1 manifest,
        WindowsModuleSetV1 moduleSet,
        ReleaseCompatibilityTarget target)
    {
        if (manifest is null || moduleSet is null || target is null)
        {
            return Reject(ReleaseCompatibilityFailureReason.InvalidInput);
        }

        try
        {
            ReleaseContractValidator.Validate(moduleSet, manifest);
        }
        catch (ReleaseContractException)
        {
            return Reject(ReleaseCompatibilityFailureReason.InvalidReleaseContract);
        }

        if (!TryValidateTarget(target, out var runtime))
        {
            return Reject(ReleaseCompatibilityFailureReason.InvalidRuntimeProfile);
        }

        var artifacts = manifest.Artifacts.ToDictionary(artifact => artifact.ArtifactId, StringComparer.Ordinal);
        // A module whose artifact id is absent from the manifest is rejected as a platform
        // mismatch, the same as a wrong platform or architecture.
        if (moduleSet.Modules.Any(module =>
                !artifacts.TryGetValue(module.ArtifactId, out var artifact)
                || !string.Equals(artifact.Platform, target.Platform, StringComparison.Ordinal)
                || !string.Equals(artifact.Architecture, target.Architecture, StringComparison.Ordinal)))
        {
            return Reject(ReleaseCompatibilityFailureReason.TargetPlatformMismatch);
        }

        var compatibility = manifest.Compatibility;
        // A null runtime agent version passes validation but fails here whenever the manifest sets
        // a minimum agent version.
        if (!MeetsMinimumVersion(
                runtime.AgentVersion,
                compatibility.MinimumAgentVersion,
                ReleaseCompatibilityFailureReason.AgentVersionUnsatisfied,
                out var failure))
        {
            return Reject(failure);
        }
        if (!MeetsMinimumVersion(
                runtime.WindowsServiceVersion,
                compatibility.MinimumWindowsServiceVersion,
                ReleaseCompatibilityFailureReason.WindowsServiceVersionUnsatisfied,
                out failure))
        {
            return Reject(failure);
        }
        // Checked only when a minimum is set; for example, runtime schema 2 against minimum 3
        // rejects.
        if (compatibility.MinimumSchemaVersion is { } minimumSchemaVersion
            && runtime.SchemaVersion < minimumSchemaVersion)
        {
            return Reject(ReleaseCompatibilityFailureReason.SchemaVersionUnsatisfied);
        }
        // Every required entry must be in the runtime set; extra runtime entries are ignored.
        if (!ContainsAll(runtime.ProtocolVersions, compatibility.ProtocolVersions))
        {
            return Reject(ReleaseCompatibilityFailureReason.ProtocolVersionUnsatisfied);
        }
        if (!ContainsAll(runtime.Capabilities, compatibility.RequiredCapabilities))
        {
            return Reject(ReleaseCompatibilityFailureReason.RequiredCapabilityMissing);
        }

        return new ReleaseCompatibilityEvaluation(true, null);
    }

    internal static ReleaseRollbackCompatibility EvaluateRollback(ReleaseManifestV1 manifest)
    {
        if (manifest is null)
        {
            return new ReleaseRollbackCompatibility(ReleaseRollbackDisposition.InvalidReleaseContract);
        }

        try
        {
            ReleaseContractValidator.Validate(manifest);
        }
        catch (ReleaseContractException)
        {
            return new ReleaseRollbackCompatibility(ReleaseRollbackDisposition.InvalidReleaseContract);
        }

        // Policy strings must match exactly; any other value, including a different case, is
        // treated as an invalid contract.
        return manifest.MigrationPolicy switch
        {
            "none" or "rollback-safe" => new ReleaseRollbackCompatibility(
                ReleaseRollbackDisposition.DirectRollbackAllowed),
            "restore-required" or "forward-only" => new ReleaseRollbackCompatibility(
                ReleaseRollbackDisposition.DatabaseRestoreRequired),
            _ => new ReleaseRollbackCompatibility(ReleaseRollbackDisposition.InvalidReleaseContract),
        };
    }

    /// <summary>
    /// Runtime is assigned even when validation fails. The service version must parse, while the
    /// agent version may be null.
    /// </summary>
    private static bool TryValidateTarget(
        ReleaseCompatibilityTarget target,
        out ReleaseRuntimeCompatibility runtime)
    {
        runtime = target.Runtime;
        return IsToken(target.Platform)
            && IsToken(target.Architecture)
            && runtime is not null
            && runtime.SchemaVersion > 0
            && TryParseComparableVersion(runtime.WindowsServiceVersion, out _)
            && (runtime.AgentVersion is null || TryParseComparableVersion(runtime.AgentVersion, out _))
            && IsTokenSet(runtime.ProtocolVersions)
            && IsTokenSet(runtime.Capabilities);
    }

    /// <summary>
    /// Failure is preset, so it is already correct whenever this returns false. With Version
    /// ordering, "1.10" meets "1.9", but "1.2" fails "1.2.0" because a missing build part ranks
    /// below 0.
    /// </summary>
    private static bool MeetsMinimumVersion(
        string? actual,
        string? minimum,
        ReleaseCompatibilityFailureReason unsatisfied,
        out ReleaseCompatibilityFailureReason failure)
    {
        failure = unsatisfied;
        if (minimum is null)
        {
            return true;
        }
        return actual is not null
            && TryParseComparableVersion(actual, out var actualVersion)
            && TryParseComparableVersion(minimum, out var minimumVersion)
            && actualVersion >= minimumVersion;
    }

    /// <summary>
    /// A null required list passes; lookups use the available set's own comparer.
    /// </summary>
    private static bool ContainsAll(IReadOnlySet<string> available, IReadOnlyList<string> required) =>
        required is null || required.All(available.Contains);

    private static bool IsTokenSet(IReadOnlySet<string>? values) =>
        values is not null && values.All(IsToken);

    /// <summary>
    /// A token is non-blank and has no control or whitespace character anywhere.
    /// </summary>
    private static bool IsToken(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.All(character => !char.IsControl(character) && !char.IsWhiteSpace(character));

    private static bool TryParseComparableVersion(string? value, out Version version)
    {
        if (value is not null && Version.TryParse(value, out var parsed))
        {
            version = parsed;
            return true;
        }
        version = null!;
        return false;
    }

    private static ReleaseCompatibilityEvaluation Reject(ReleaseCompatibilityFailureReason failure) =>
        new(false, failure);
}
