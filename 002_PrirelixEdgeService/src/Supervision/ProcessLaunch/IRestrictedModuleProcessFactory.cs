/*
 * Creates a module process in the suspended state from a launch plan and a security identity.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch
{
    internal interface IRestrictedModuleProcessFactory
    {
        SuspendedModuleProcess CreateSuspended(
            ModuleProcessLaunchPlan plan,
            ModuleProcessSecurityIdentity identity);
    }
}
