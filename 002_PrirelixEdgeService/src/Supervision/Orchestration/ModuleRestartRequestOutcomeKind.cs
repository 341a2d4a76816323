/*
 * Supervisor result of a module restart request. Restarted is first, so it is the default value.
 */
namespace Prirelix.Edge.Service.Supervision.Orchestration
{
    internal enum ModuleRestartRequestOutcomeKind
    {
        Restarted,
        Failed,
        NotFound,
        Conflict,
    }
}
