/*
 * Failure reasons for native token and process calls: opening the current or a process token,
 * inspecting or verifying a token, creating a restricted token, and creating, terminating, waiting
 * on or querying the exit code of a process.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch
{
    internal enum WindowsProcessNativeFailureReason
    {
        OpenCurrentTokenFailed,
        OpenProcessTokenFailed,
        TokenInspectionFailed,
        TokenVerificationFailed,
        RestrictedTokenCreationFailed,
        ProcessCreationFailed,
        ProcessTerminationFailed,
        ProcessWaitFailed,
        ProcessExitCodeQueryFailed,
    }
}
