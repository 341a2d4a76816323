/*
 * Native token and process calls used to launch a module. They open the current primary token or a
 * process's primary token, check a token against requirements, and build a restricted token from a
 * source token. With that token they create a suspended process, which can then be terminated,
 * waited on with a timeout, or queried for its exit code.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch
{
    internal interface IWindowsProcessNativeApi
    {
        SafeKernelHandle OpenCurrentPrimaryToken();

        SafeKernelHandle OpenProcessPrimaryToken(SafeKernelHandle processHandle);

        void VerifyToken(SafeKernelHandle tokenHandle, TokenVerificationRequirements requirements);

        SafeKernelHandle CreateRestrictedToken(SafeKernelHandle sourceTokenHandle, TokenRestrictionRequest request);

        NativeSuspendedProcessHandles CreateSuspendedProcess(SafeKernelHandle tokenHandle, SuspendedProcessCreationRequest request);

        void TerminateProcess(SafeKernelHandle processHandle);

        bool WaitForExit(SafeKernelHandle processHandle, TimeSpan timeout);

        uint GetExitCode(SafeKernelHandle processHandle);
    }
}
