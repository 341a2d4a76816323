/*
 * Works out which capability the client at the other end of a connected control pipe holds.
 * Resolve impersonates the client through RunAsClient, reads the current Windows identity inside
 * that callback, and passes the principal to Classify, which picks Administrator, Operator or
 * Viewer from group membership. Any non-fatal failure surfaces as ControlPipeIdentityException
 * with no inner exception, so callers handle one failure type.
 */
using System.Security.Principal;
using System.IO.Pipes;

namespace Prirelix.Edge.Service.ControlPipe;

internal static class ControlPipeClientIdentityResolver
{
    internal static ControlPipeClientCapability Resolve(NamedPipeServerStream connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        ControlPipeClientCapability? resolved = null;
        try
        {
            connection.RunAsClient(new PipeStreamImpersonationWorker(() =>
            {
                // Inside the callback the thread carries the client's token, so GetCurrent returns
                // the client's identity rather than the service account; the result leaves the
                // callback only through the captured variable.
                using var identity = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(identity);
                resolved = Classify(principal);
            }));
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new ControlPipeIdentityException();
        }

        // If the callback finished without assigning a result, the same exception is thrown as for
        // a failure.
        return resolved ?? throw new ControlPipeIdentityException();
    }

    /// <summary>
    /// Classifies the impersonated principal. Administrator dominates Operator so that
    /// administrators are not downgraded.
    /// </summary>
    private static ControlPipeClientCapability Classify(WindowsPrincipal principal)
    {
        if (principal.IsInRole(WindowsBuiltInRole.Administrator))
        {
            return ControlPipeClientCapability.Administrator;
        }

        // The operators group SID is looked up on every call; when the group does not exist on the
        // host, every non-administrator falls through to Viewer.
        if (ControlPipeSecurity.TryResolveOperatorsGroupSid(out var operatorsGroupSid)
            && principal.IsInRole(operatorsGroupSid))
        {
            return ControlPipeClientCapability.Operator;
        }

        return ControlPipeClientCapability.Viewer;
    }

    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
}
