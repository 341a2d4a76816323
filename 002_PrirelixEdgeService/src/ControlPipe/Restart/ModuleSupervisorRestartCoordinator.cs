/*
 * Turns restart requests from the control pipe into outcome records by handing them to a module
 * supervisor. The coordinator holds either a ModuleSupervisor, set by the constructor, or a
 * ModuleSupervisorRuntime, set through ForRuntime. Each path null-checks its argument, so exactly
 * one of the two fields is set and the other stays null. A runtime restart reports the resulting
 * readiness as text. A module restart maps the supervisor's outcome kind onto the record's kind
 * and, on success, adds the module's current state.
 */
using System.Diagnostics;
using Prirelix.Edge.Service.Hosting;
using Prirelix.Edge.Service.Supervision.Orchestration;

namespace Prirelix.Edge.Service.ControlPipe.Restart;

internal sealed record EdgeModuleRestartOutcome(
    EdgeModuleRestartOutcomeKind Kind,
    string ModuleId,
    string? State)
{
    internal static EdgeModuleRestartOutcome Restarted(string moduleId, string state) =>
        new(EdgeModuleRestartOutcomeKind.Restarted, moduleId, state);

    internal static EdgeModuleRestartOutcome ModuleNotFound(string moduleId) =>
        new(EdgeModuleRestartOutcomeKind.ModuleNotFound, moduleId, State: null);

    internal static EdgeModuleRestartOutcome RestartFailed(string moduleId) =>
        new(EdgeModuleRestartOutcomeKind.RestartFailed, moduleId, State: null);

    internal static EdgeModuleRestartOutcome Conflict(string moduleId) =>
        new(EdgeModuleRestartOutcomeKind.Conflict, moduleId, State: null);

    internal static EdgeModuleRestartOutcome NotComposed(string moduleId) =>
        new(EdgeModuleRestartOutcomeKind.NotComposed, moduleId, State: null);
}

internal sealed record EdgeRuntimeRestartOutcome(
    EdgeRuntimeRestartOutcomeKind Kind,
    string OverallStatus)
{
    internal static EdgeRuntimeRestartOutcome Restarted(string overallStatus) =>
        new(EdgeRuntimeRestartOutcomeKind.Restarted, overallStatus);

    /// <summary>
    /// NotComposed carries an empty status rather than null, because OverallStatus is non-nullable.
    /// </summary>
    internal static EdgeRuntimeRestartOutcome NotComposed() =>
        new(EdgeRuntimeRestartOutcomeKind.NotComposed, string.Empty);
}

internal sealed class ModuleSupervisorRestartCoordinator : IEdgeRuntimeRestartCoordinator
{
    private readonly ModuleSupervisor? supervisor;
    private readonly ModuleSupervisorRuntime? runtime;

    internal ModuleSupervisorRestartCoordinator(ModuleSupervisor supervisor) =>
        this.supervisor = supervisor ?? throw new ArgumentNullException(nameof(supervisor));

    /// <summary>
    /// The bool parameter is ignored; ForRuntime is the entry point that reaches this constructor.
    /// </summary>
    private ModuleSupervisorRestartCoordinator(ModuleSupervisorRuntime runtime, bool _) =>
        this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));

    internal static ModuleSupervisorRestartCoordinator ForRuntime(ModuleSupervisorRuntime runtime) =>
        new(runtime, true);

    public async Task<EdgeRuntimeRestartOutcome> RestartRuntimeAsync(CancellationToken cancellationToken)
    {
        // A null runtime means the public constructor was used and supervisor is set, so the
        // null-forgiving access holds.
        ModuleSupervisorStartResult result = runtime is null
            ? await supervisor!.RestartAllAsync(cancellationToken).ConfigureAwait(false)
            : await runtime.RestartAsync(cancellationToken).ConfigureAwait(false);
        return EdgeRuntimeRestartOutcome.Restarted(result.Readiness.ToString());
    }

    public async Task<EdgeModuleRestartOutcome> RestartModuleAsync(string moduleId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleId);
        // On the runtime path, the state lookup after success uses the supervisor read from
        // runtime.Current before the restart call, not one read afterwards.
        ModuleSupervisor? current = runtime?.Current ?? supervisor;
        var outcome = runtime is null
            ? await current!.RequestModuleRestartAsync(moduleId, cancellationToken).ConfigureAwait(false)
            : await runtime.RestartModuleAsync(moduleId, cancellationToken).ConfigureAwait(false);
        // Any value outside the four handled kinds, such as an undefined numeric cast, throws
        // UnreachableException instead of producing an outcome.
        return outcome.Kind switch
        {
            ModuleRestartRequestOutcomeKind.Restarted =>
                EdgeModuleRestartOutcome.Restarted(moduleId, current!.CurrentState(moduleId).ToString()),
            ModuleRestartRequestOutcomeKind.NotFound => EdgeModuleRestartOutcome.ModuleNotFound(moduleId),
            ModuleRestartRequestOutcomeKind.Conflict => EdgeModuleRestartOutcome.Conflict(moduleId),
            ModuleRestartRequestOutcomeKind.Failed => EdgeModuleRestartOutcome.RestartFailed(moduleId),
            _ => throw new UnreachableException("ModuleRestartRequestOutcomeKind is exhaustively handled above.")
        };
    }
}
