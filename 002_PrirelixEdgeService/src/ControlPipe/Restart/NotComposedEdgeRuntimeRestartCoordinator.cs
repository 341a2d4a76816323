using Prirelix.Edge.Service.Supervision.Runtime;

namespace Prirelix.Edge.Service.ControlPipe.Restart;

/// <summary>
/// Ready (NotComposed) stand-in coordinator for runtime restart bootstrap handling.
/// It performs no runtime mutation and reports that no coordinator capability is
/// composed.
/// </summary>
internal sealed class NotComposedEdgeRuntimeRestartCoordinator : IEdgeRuntimeRestartCoordinator
{
    /// <inheritdoc />
    public Task<EdgeRuntimeRestartOutcome> RestartRuntimeAsync(
        CancellationToken cancellationToken)
        => Task.FromResult(EdgeRuntimeRestartOutcome.NotComposed());

    /// <inheritdoc />
    public Task<EdgeModuleRestartOutcome> RestartModuleAsync(
        string moduleId,
        CancellationToken cancellationToken)
    {
        // A blank or null module id throws before any outcome is built, so even the not-composed
        // path rejects malformed requests.
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleId);

        // No restart is attempted; the outcome echoes the requested module id back to the caller.
        return Task.FromResult(EdgeModuleRestartOutcome.NotComposed(moduleId));
    }
}
