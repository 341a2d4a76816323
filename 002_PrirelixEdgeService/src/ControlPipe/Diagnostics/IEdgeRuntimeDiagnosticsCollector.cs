/*
 * Gathers runtime diagnostics asynchronously into a collect outcome, stopping early if the
 * cancellation token is signalled.
 */
namespace Prirelix.Edge.Service.ControlPipe.Diagnostics
{
    internal interface IEdgeRuntimeDiagnosticsCollector
    {
        Task<EdgeRuntimeDiagnosticsCollectOutcome> CollectAsync(CancellationToken cancellationToken);
    }
}
