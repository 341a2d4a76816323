using System.Security.Principal;

namespace Prirelix.Edge.Service.Hosting;

/// <summary>
/// Centralizes the fail-closed module account and logon SID. Module
/// record, host signature, launch, restart and reconcile all consume this one
/// contract instead of translating arbitrary module text to an account.
/// </summary>
internal static class ModuleSecurityIdentityContract
{
    /// <summary>
    /// The LocalSystem well-known SID needs no domain SID, so null is passed.
    /// </summary>
    internal static readonly SecurityIdentifier AccountSid = new(WellKnownSidType.LocalSystemSid, domainSid: null);
}
