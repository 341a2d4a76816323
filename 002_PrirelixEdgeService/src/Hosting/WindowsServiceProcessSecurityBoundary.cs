/*
 * Reports whether the current service process holds the token that module launching depends on. It
 * opens the process's primary token and has VerifyToken check it as an unrestricted primary token
 * against the module account SID and the Edge service SID. A non-Windows platform or any non-fatal
 * exception yields false.
 */
using System.Security.Principal;
using Prirelix.Edge.Service.Supervision.ProcessLaunch;

namespace Prirelix.Edge.Service.Hosting;

internal sealed class WindowsServiceProcessSecurityBoundary : IServiceProcessSecurityBoundary
{
    public bool IsReady()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            var native = new WindowsProcessNativeApi();
            using var token = native.OpenCurrentPrimaryToken();
            native.VerifyToken(
                token,
                new TokenVerificationRequirements(
                    RequiredTokenType.Primary,
                    ExpectedTokenRestriction.Unrestricted,
                    ModuleSecurityIdentityContract.AccountSid,
                    [EdgeServiceIdentity.ServiceSid],
                    Array.Empty<SecurityIdentifier>(),
                    Array.Empty<SecurityIdentifier>(),
                    Array.Empty<SecurityIdentifier>(),
                    null));
            // Readiness rests only on VerifyToken returning without an exception. Any non-fatal
            // failure while opening or verifying the token means not ready.
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and
            not StackOverflowException and not AccessViolationException)
        {
            return false;
        }
    }
}
