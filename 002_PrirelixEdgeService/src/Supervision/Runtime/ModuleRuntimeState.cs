/*
 * Lists the lifecycle states of a supervised module; ModuleRuntimeStateTransitions decides which
 * moves are allowed.
 */
namespace Prirelix.Edge.Service.Supervision.Runtime;

/// <summary>
/// Supervised lifecycle state.
/// </summary>
internal enum ModuleRuntimeState
{
    NotInstalled,
    Stopped,
    Starting,
    Healthy,
    Degraded,
    Stopping,
    RestartBackoff,
    Failed,
    Updating
}
