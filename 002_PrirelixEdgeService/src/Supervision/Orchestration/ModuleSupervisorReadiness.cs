/*
 * Overall supervisor readiness. Healthy is first, so it is the default value.
 */
namespace Prirelix.Edge.Service.Supervision.Orchestration
{
    internal enum ModuleSupervisorReadiness
    {
        Healthy,
        Degraded,
        Failed,
    }
}
