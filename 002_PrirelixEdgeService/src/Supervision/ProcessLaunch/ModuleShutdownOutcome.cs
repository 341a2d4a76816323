/*
 * Shutdown result: the module stopped gracefully or was forcibly terminated.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch
{
    internal enum ModuleShutdownOutcome
    {
        Graceful,
        Forced,
    }
}
