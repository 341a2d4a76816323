/*
 * Waits asynchronously until a launched module process is ready, given the module definition and
 * the process. The boolean result tells whether readiness was reached.
 */
using Prirelix.Edge.Contracts.Releases;
using Prirelix.Edge.Service.Supervision.ProcessLaunch;

namespace Prirelix.Edge.Service.Supervision.Orchestration
{
    internal interface IModuleStartupHealthGate
    {
        Task<bool> WaitUntilReadyAsync(
            WindowsModuleV1 module,
            ManagedModuleProcess process,
            CancellationToken cancellationToken);
    }
}
