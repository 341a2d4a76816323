using System.Security.AccessControl;
using System.Security.Principal;
using System.IO.Pipes;
using Prirelix.Edge.Service.Hosting;

namespace Prirelix.Edge.Service.ControlPipe;

internal static class ControlPipeSecurity
{
    /// <summary>
    /// Server principals can create new pipe instances; clients get only read/write access, so they
    /// cannot host an impersonating instance.
    /// </summary>
    private const PipeAccessRights ServerRights =
        PipeAccessRights.ReadData
        | PipeAccessRights.WriteData
        | PipeAccessRights.CreateNewInstance
        | PipeAccessRights.ReadExtendedAttributes
        | PipeAccessRights.WriteExtendedAttributes
        | PipeAccessRights.ReadAttributes
        | PipeAccessRights.WriteAttributes
        | PipeAccessRights.ReadPermissions;

    private const PipeAccessRights ClientRights = PipeAccessRights.ReadWrite;

    /// <summary>
    /// Local Windows account name of the Edge service operators group. The group must
    /// resolve on the host for operator connections to succeed.
    /// </summary>
    internal const string OperatorsGroupName = "Prirelix.Edge.Operators";

    /// <summary>
    /// Builds the pipe ACL: the service, SYSTEM and Administrators get server rights, while
    /// interactive users and the operators group get only client rights.
    /// </summary>
    internal static PipeSecurity CreateDacl()
    {
        var security = new PipeSecurity();
        AddAllow(security, EdgeServiceIdentity.ServiceSid, ServerRights);
        AddAllow(
            security,
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            ServerRights);
        AddAllow(
            security,
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            ServerRights);
        // Every interactively logged-on user can connect; the role each gets is decided per
        // connection by the identity resolver.
        AddAllow(
            security,
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            ClientRights);

        // Resolved at runtime because a local group's SID differs on every machine.
        if (TryResolveOperatorsGroupSid(out var operatorsGroupSid))
        {
            AddAllow(security, operatorsGroupSid, ClientRights);
        }

        return security;
    }

    /// <summary>
    /// Resolves the runtime SID of the Edge service operators group. Returns <c>false</c>
    /// when the group does not exist, which is a recoverable deployment condition: the
    /// service and its SYSTEM administrators remain reachable.
    /// </summary>
    internal static bool TryResolveOperatorsGroupSid(out SecurityIdentifier sid)
    {
        try
        {
            var account = new NTAccount(OperatorsGroupName);
            // Only IdentityNotMappedException is handled; other translation failures propagate to
            // the caller.
            sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
            return true;
        }
        catch (IdentityNotMappedException)
        {
            // The out value must not be used when this returns false.
            sid = null!;
            return false;
        }
    }

    private static void AddAllow(
        PipeSecurity security,
        SecurityIdentifier sid,
        PipeAccessRights rights)
    {
        security.AddAccessRule(new PipeAccessRule(
            sid,
            rights,
            AccessControlType.Allow));
    }
}
