/*
 * Answers six runtime status operations and forwards every other operation to the fallback
 * dispatcher. Each handled request takes its own snapshot from the status provider and builds a
 * version 1 payload from it, so two requests can see different states and timestamps. Module
 * lists, counts and the overall status all come from the snapshot's module list. Build fields are
 * copied with their timestamp reformatted, and update state comes from a separate provider. Every
 * success reply echoes the request id and carries the payload serialized with the strict options.
 */
using System.Globalization;
using System.Text.Json;
using Prirelix.Edge.Contracts.Control;
using Prirelix.Edge.Service.ControlPipe.StatusEvents;
using Prirelix.Edge.Service.Updates;

namespace Prirelix.Edge.Service.ControlPipe;

internal sealed class StatusEventsControlRequestDispatcher : IControlRequestDispatcher
{
    private static readonly JsonSerializerOptions PayloadOptions =
        JsonSerializerOptions.Strict;
    private readonly IEdgeRuntimeStatusProvider statusProvider;
    private readonly IUpdateStatusProvider updateStatusProvider;
    private readonly IControlRequestDispatcher fallback;

    /// <summary>
    /// Used when no update status provider is given; it substitutes a
    /// NotAvailableUpdateStatusProvider.
    /// </summary>
    internal StatusEventsControlRequestDispatcher(
        IEdgeRuntimeStatusProvider statusProvider,
        IControlRequestDispatcher fallback)
        : this(statusProvider, new NotAvailableUpdateStatusProvider(), fallback)
    {
    }

    internal StatusEventsControlRequestDispatcher(
        IEdgeRuntimeStatusProvider statusProvider,
        IUpdateStatusProvider updateStatusProvider,
        IControlRequestDispatcher fallback)
    {
        this.statusProvider = statusProvider ?? throw new ArgumentNullException(nameof(statusProvider));
        this.updateStatusProvider = updateStatusProvider ?? throw new ArgumentNullException(nameof(updateStatusProvider));
        this.fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
    }

    public ValueTask<ControlResponseEnvelope> DispatchAsync(
        ControlRequestEnvelope request,
        ControlPipeClientCapability capability,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Every handled operation completes synchronously; only the fallback receives the
        // cancellation token and capability.
        return request.Operation switch
        {
            "runtime.status.get" => ValueTask.FromResult(BuildStatus(request)),
            "runtime.modules.list" => ValueTask.FromResult(BuildModulesList(request)),
            "runtime.release.get" => ValueTask.FromResult(BuildRelease(request)),
            "runtime.update.status" => ValueTask.FromResult(BuildUpdateStatus(request)),
            "runtime.diagnostics.summary" => ValueTask.FromResult(BuildDiagnosticsSummary(request)),
            "runtime.events.subscribe" => ValueTask.FromResult(BuildEventsSubscribe(request)),
            _ => fallback.DispatchAsync(request, capability, cancellationToken),
        };
    }

    private ControlResponseEnvelope BuildStatus(ControlRequestEnvelope request)
    {
        EdgeRuntimeStatusSnapshot snapshot = statusProvider.GetSnapshot();
        // The evaluator derives the overall status from the modules, and it is sent as the enum
        // name text next to the module count.
        EdgeRuntimeOverallStatus overallStatus =
            EdgeRuntimeOverallStatusEvaluator.Evaluate(snapshot.Modules);
        RuntimeStatusPayloadV1 payload = new(
            1,
            FormatTimestamp(snapshot.GeneratedAt),
            overallStatus.ToString(),
            snapshot.Modules.Count,
            ToBuildInfo(snapshot.Build));
        return Ok(request, payload);
    }

    private ControlResponseEnvelope BuildModulesList(ControlRequestEnvelope request)
    {
        EdgeRuntimeStatusSnapshot snapshot = statusProvider.GetSnapshot();
        RuntimeModulesListPayloadV1 payload = new(
            1,
            FormatTimestamp(snapshot.GeneratedAt),
            ToModuleEntries(snapshot.Modules));
        return Ok(request, payload);
    }

    private ControlResponseEnvelope BuildRelease(ControlRequestEnvelope request)
    {
        EdgeRuntimeStatusSnapshot snapshot = statusProvider.GetSnapshot();
        RuntimeReleasePayloadV1 payload = new(
            1,
            FormatTimestamp(snapshot.GeneratedAt),
            snapshot.ReleaseLoaded);
        return Ok(request, payload);
    }

    private ControlResponseEnvelope BuildUpdateStatus(ControlRequestEnvelope request)
    {
        EdgeRuntimeStatusSnapshot snapshot = statusProvider.GetSnapshot();
        // The snapshot supplies only the timestamp here; the update state is read from a second
        // provider after the snapshot is taken.
        RuntimeUpdateStatusPayloadV1 payload = new(
            1,
            FormatTimestamp(snapshot.GeneratedAt),
            updateStatusProvider.GetCurrentState());
        return Ok(request, payload);
    }

    private ControlResponseEnvelope BuildDiagnosticsSummary(ControlRequestEnvelope request)
    {
        EdgeRuntimeStatusSnapshot snapshot = statusProvider.GetSnapshot();
        // Counts only modules whose State is exactly Healthy. With
        // BuildMetadataEdgeRuntimeStatusProvider the list is empty, so both counts are 0.
        int healthyCount = snapshot.Modules.Count(
            static module => module.State == Supervision.Runtime.ModuleRuntimeState.Healthy);
        RuntimeDiagnosticsSummaryPayloadV1 payload = new(
            1,
            FormatTimestamp(snapshot.GeneratedAt),
            ToBuildInfo(snapshot.Build),
            snapshot.Modules.Count,
            healthyCount);
        return Ok(request, payload);
    }

    private ControlResponseEnvelope BuildEventsSubscribe(ControlRequestEnvelope request)
    {
        EdgeRuntimeStatusSnapshot snapshot = statusProvider.GetSnapshot();
        // The reply carries one snapshot's generation together with its module entries.
        RuntimeEventsSubscribePayloadV1 payload = new(
            1,
            FormatTimestamp(snapshot.GeneratedAt),
            snapshot.Generation,
            ToModuleEntries(snapshot.Modules));
        return Ok(request, payload);
    }

    private static IReadOnlyList<RuntimeModuleStatusEntryV1> ToModuleEntries(
        IReadOnlyList<EdgeModuleStatusSnapshot> modules)
    {
        // ToArray copies the projection, so the payload holds a fixed list instead of a deferred
        // query over the snapshot; each state is sent as its enum name.
        return modules.Select(
            static module => new RuntimeModuleStatusEntryV1(
                module.ModuleId,
                module.Required,
                module.State.ToString()))
            .ToArray();
    }

    /// <summary>
    /// Copies build fields unchanged except the build timestamp, which uses the same UTC formatting
    /// as the snapshot time.
    /// </summary>
    private static RuntimeBuildInfoV1 ToBuildInfo(Prirelix.Edge.Contracts.Runtime.BuildMetadata build)
    {
        return new RuntimeBuildInfoV1(
            build.Product,
            build.Component,
            build.ComponentVersion,
            build.SourceCommit,
            FormatTimestamp(build.BuildTimestamp),
            build.Runtime);
    }

    private static string FormatTimestamp(DateTimeOffset value)
    {
        // Converts to UTC before formatting, so the offset is not kept: a value at +02:00 is
        // written as the instant two hours earlier with a trailing Z.
        return value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
    }

    private static ControlResponseEnvelope Ok<TPayload>(
        ControlRequestEnvelope request,
        TPayload payload)
    {
        // The schema version comes from ControlProtocolV1, and the error slot stays null on
        // success.
        return new ControlResponseEnvelope(
            ControlProtocolV1.SchemaVersion,
            request.RequestId,
            true,
            JsonSerializer.SerializeToElement(payload, PayloadOptions),
            null);
    }
}
