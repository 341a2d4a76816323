/*
 * Activates a module by its id and returns the resulting ManagedModuleProcess.
 */
using Prirelix.Edge.Service.Supervision.ProcessLaunch;

namespace Prirelix.Edge.Service.Supervision.Orchestration
{
    internal interface IModuleActivationPipeline
    {
        ManagedModuleProcess Activate(string moduleId);
    }
}
