/*
 * Detailed launch failure reasons, finer-grained than the four members of
 * ModuleProcessLaunchFailureCategory. They cover an unknown module, a missing or invalid identity
 * or context, invalid arguments or environment, source or restricted token problems, and process
 * creation, cleanup and activation failures.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch
{
    internal enum ModuleProcessLaunchFailureReason
    {
        UnknownModule,
        SecurityBoundaryUnavailable,
        SecurityIdentityUnavailable,
        ExecutionContextUnavailable,
        InvalidSecurityIdentity,
        InvalidExecutionContext,
        InvalidArguments,
        InvalidEnvironment,
        SourceTokenUnavailable,
        SourceTokenInvalid,
        RestrictedTokenUnavailable,
        RestrictedTokenInvalid,
        ProcessCreationFailed,
        ProcessCleanupFailed,
        ProcessActivationFailed,
    }
}
