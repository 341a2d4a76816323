/*
 * Orchestration fails when a module depends on an unknown module or when dependencies form a
 * cycle.
 */
namespace Prirelix.Edge.Service.Supervision.Orchestration
{
    internal enum ModuleOrchestrationFailureReason
    {
        UnknownDependency,
        DependencyCycle,
    }
}
