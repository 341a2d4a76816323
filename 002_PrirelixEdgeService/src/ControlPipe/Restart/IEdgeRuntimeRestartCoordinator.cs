/*
 * Restarts either the whole edge runtime or one module chosen by its id. Each call is asynchronous
 * and cancellable.
 */
namespace Prirelix.Edge.Service.ControlPipe.Restart
{
    internal interface IEdgeRuntimeRestartCoordinator
    {
        Task<EdgeRuntimeRestartOutcome> RestartRuntimeAsync(CancellationToken cancellationToken);

        Task<EdgeModuleRestartOutcome> RestartModuleAsync(string moduleId, CancellationToken cancellationToken);
    }
}
