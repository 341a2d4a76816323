/*
 * Coarse launch failure categories, passed to IModuleLaunchFailureReporter.Report together with
 * the module id.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch
{
    internal enum ModuleProcessLaunchFailureCategory
    {
        SecurityBoundaryUnavailable,
        SecurityIdentityUnavailable,
        ExecutionContextUnavailable,
        ProcessCreationFailed,
    }
}
