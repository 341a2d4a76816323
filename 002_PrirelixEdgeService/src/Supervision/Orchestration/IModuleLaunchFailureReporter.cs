/*
 * Reports a module launch failure by module id and coarse failure category.
 */
using Prirelix.Edge.Service.Supervision.ProcessLaunch;

namespace Prirelix.Edge.Service.Supervision.Orchestration
{
    internal interface IModuleLaunchFailureReporter
    {
        void Report(string moduleId, ModuleProcessLaunchFailureCategory category);
    }
}
