/*
 * Holds a module id together with an account security identifier and a service security
 * identifier, exactly as the caller passes them. The constructor only rejects nulls and neither
 * resolves nor checks the identifiers.
 */
using System.Security.Principal;

namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

/// <summary>
/// Installer-issued module identity. No label normalization or name lookup occurs at runtime.
/// </summary>
internal sealed class ModuleProcessSecurityIdentity
{
    internal ModuleProcessSecurityIdentity(
        string moduleId,
        SecurityIdentifier accountSid,
        SecurityIdentifier serviceSid)
    {
        ModuleId = moduleId ?? throw new ArgumentNullException(nameof(moduleId));
        AccountSid = accountSid ?? throw new ArgumentNullException(nameof(accountSid));
        ServiceSid = serviceSid ?? throw new ArgumentNullException(nameof(serviceSid));
    }

    internal string ModuleId { get; }

    internal SecurityIdentifier AccountSid { get; }

    internal SecurityIdentifier ServiceSid { get; }
}
