/*
 * Grants a process security identity only to the two named modules, pairing the shared module
 * account SID with the Edge service SID; every other module id is refused.
 */
using Prirelix.Edge.Contracts.Releases;
using Prirelix.Edge.Service.Supervision.ProcessLaunch;

namespace Prirelix.Edge.Service.Hosting;

internal sealed class InstallerModuleSecurityIdentityResolver : IModuleSecurityIdentityResolver
{
    public bool TryResolve(WindowsModuleV1 module, out ModuleProcessSecurityIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(module);
        if (module.Id is "Prirelix.Edge.Backend" or "Prirelix.Edge.Adapter.Windows")
        {
            identity = new ModuleProcessSecurityIdentity(
                module.Id,
                ModuleSecurityIdentityContract.AccountSid,
                EdgeServiceIdentity.ServiceSid);
            return true;
        }

        // On false the out value is null despite its non-nullable type, so callers must check the
        // return first.
        identity = null!;
        return false;
    }
}
