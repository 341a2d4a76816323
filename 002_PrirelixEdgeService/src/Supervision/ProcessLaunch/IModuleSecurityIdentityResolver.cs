/*
 * Try-pattern lookup of a module's process security identity. It returns false when no identity
 * can be resolved.
 */
using Prirelix.Edge.Contracts.Releases;

namespace Prirelix.Edge.Service.Supervision.ProcessLaunch
{
    internal interface IModuleSecurityIdentityResolver
    {
        bool TryResolve(WindowsModuleV1 module, out ModuleProcessSecurityIdentity identity);
    }
}
