/*
 * Builds the versioned observed-state record from one runtime status snapshot plus the active
 * release record. Modules are sorted by id and their states mapped to lowercase snake-case
 * strings. The overall status comes from the shared evaluator, run over the same snapshot's
 * modules. Timestamps are written as UTC text. Before returning, the record is serialized once and
 * the text discarded, so any exception the serializer raises reaches the caller instead of the
 * record.
 */
using System;
using System.Linq;
using Prirelix.Edge.Contracts.Runtime;
using Prirelix.Edge.Service.ControlPipe.StatusEvents;
using Prirelix.Edge.Service.Releases;
using Prirelix.Edge.Service.Supervision.Runtime;

namespace Prirelix.Edge.Service.ObservedState;

internal sealed class EdgeObservedStateProvider : IEdgeObservedStateProvider
{
    private const string TimestampFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";
    private readonly IEdgeRuntimeStatusProvider _runtimeStatusProvider;
    private readonly IReleaseActivationStateReader _releaseStateReader;

    internal EdgeObservedStateProvider(
        IEdgeRuntimeStatusProvider runtimeStatusProvider,
        IReleaseActivationStateReader releaseStateReader)
    {
        _runtimeStatusProvider = runtimeStatusProvider
            ?? throw new ArgumentNullException(nameof(runtimeStatusProvider));
        _releaseStateReader = releaseStateReader
            ?? throw new ArgumentNullException(nameof(releaseStateReader));
    }

    public EdgeObservedStateV1 GetObservedState()
    {
        // A single snapshot feeds the module list, the overall status and the build fields, so all
        // three come from the same data.
        EdgeRuntimeStatusSnapshot snapshot = _runtimeStatusProvider.GetSnapshot();
        // Ordinal sorting gives an order independent of culture, for example
        // Prirelix.Edge.Adapter.Windows before Prirelix.Edge.Backend.
        EdgeObservedModuleV1[] modules = [.. snapshot.Modules
            .OrderBy(static module => module.ModuleId, StringComparer.Ordinal)
            .Select(static module => new EdgeObservedModuleV1(
                module.ModuleId,
                module.Required,
                MapModuleState(module.State)))];
        var observed = new EdgeObservedStateV1(
            EdgeObservedStateValuesV1.SchemaVersion,
            FormatTimestamp(snapshot.GeneratedAt),
            new EdgeObservedServiceV1(
                snapshot.Build.Product,
                snapshot.Build.Component,
                snapshot.Build.ComponentVersion,
                snapshot.Build.SourceCommit,
                FormatTimestamp(snapshot.Build.BuildTimestamp),
                snapshot.Build.Runtime),
            MapOverallStatus(EdgeRuntimeOverallStatusEvaluator.Evaluate(snapshot.Modules)),
            ReadActiveRelease(),
            modules);
        _ = EdgeObservedStateJson.Serialize(observed);
        return observed;
    }

    private EdgeObservedReleaseV1 ReadActiveRelease()
    {
        ReleaseActivationStateLoadResult result;
        // Any exception from the reader other than the fatal types in IsFatal is reported as a
        // corrupt release, so a broken release file does not stop the status from being produced.
        try
        {
            result = _releaseStateReader.LoadActive();
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return CorruptRelease();
        }

        // A Loaded outcome with a null State does not match its arm and ends in the discard, so it
        // is reported as corrupt, like any unlisted outcome.
        return result.Outcome switch
        {
            ReleaseActivationStateLoadOutcome.NotFound =>
                new EdgeObservedReleaseV1("not_found", null, null),
            ReleaseActivationStateLoadOutcome.Loaded when result.State is not null =>
                new EdgeObservedReleaseV1(
                    "loaded",
                    result.State.ReleaseId,
                    FormatTimestamp(result.State.ActivatedAt)),
            ReleaseActivationStateLoadOutcome.Corrupt => CorruptRelease(),
            _ => CorruptRelease()
        };
    }

    private static EdgeObservedReleaseV1 CorruptRelease() =>
        new("corrupt", null, null);

    /// <summary>
    /// An enum value outside the listed cases throws a contract exception rather than producing an
    /// unlisted string.
    /// </summary>
    private static string MapOverallStatus(EdgeRuntimeOverallStatus status) => status switch
    {
        EdgeRuntimeOverallStatus.Unknown => "unknown",
        EdgeRuntimeOverallStatus.Healthy => "healthy",
        EdgeRuntimeOverallStatus.Degraded => "degraded",
        EdgeRuntimeOverallStatus.Starting => "starting",
        EdgeRuntimeOverallStatus.Failed => "failed",
        _ => throw new EdgeObservedStateContractException(EdgeObservedStateContractFailureReason.InvalidOverallStatus)
    };

    /// <summary>
    /// Each runtime state maps to one fixed string, for example RestartBackoff to restart_backoff.
    /// </summary>
    private static string MapModuleState(ModuleRuntimeState state) => state switch
    {
        ModuleRuntimeState.NotInstalled => "not_installed",
        ModuleRuntimeState.Stopped => "stopped",
        ModuleRuntimeState.Starting => "starting",
        ModuleRuntimeState.Healthy => "healthy",
        ModuleRuntimeState.Degraded => "degraded",
        ModuleRuntimeState.Stopping => "stopping",
        ModuleRuntimeState.RestartBackoff => "restart_backoff",
        ModuleRuntimeState.Failed => "failed",
        ModuleRuntimeState.Updating => "updating",
        _ => throw new EdgeObservedStateContractException(EdgeObservedStateContractFailureReason.InvalidModule)
    };

    /// <summary>
    /// Converts to UTC before formatting and writes a literal Z with no fraction, so 14:30:05.700
    /// at +02:00 becomes 12:30:05Z and the milliseconds are dropped.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset value) =>
        value.ToUniversalTime().ToString(TimestampFormat, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// These three types pass through the catch filter, so they propagate instead of becoming a
    /// corrupt release.
    /// </summary>
    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
}
