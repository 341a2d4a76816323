/*
 * Shutdown failure reasons: forced termination failed or timed out.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch
{
    internal enum ModuleProcessShutdownFailureReason
    {
        ForceTerminationFailed,
        ForceTerminationTimedOut,
    }
}
