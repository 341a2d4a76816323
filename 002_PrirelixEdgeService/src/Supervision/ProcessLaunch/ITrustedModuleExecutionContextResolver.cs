/*
 * Try-pattern lookup of a module's execution context. It returns false when no context can be
 * resolved.
 */
using Prirelix.Edge.Contracts.Releases;

namespace Prirelix.Edge.Service.Supervision.ProcessLaunch
{
    internal interface ITrustedModuleExecutionContextResolver
    {
        bool TryResolve(WindowsModuleV1 module, out TrustedModuleExecutionContext context);
    }
}
