/*
 * Module health status. Exited is its only member, so it is also the default value.
 */
namespace Prirelix.Edge.Service.Supervision.Health
{
    internal enum ModuleHealthStatus
    {
        Exited,
    }
}
