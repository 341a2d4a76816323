/*
 * Native job operations: create a job that kills its processes on close, assign a process and
 * verify it, resume a thread, signal a process group, and terminate the job with an exit code.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch
{
    internal interface IWindowsJobNativeApi
    {
        SafeKernelHandle CreateJobWithKillOnClose();

        void AssignAndVerify(SafeKernelHandle jobHandle, SafeKernelHandle processHandle);

        void ResumeThread(SafeKernelHandle threadHandle);

        bool TrySignalProcessGroup(uint processId);

        void TerminateJob(SafeKernelHandle jobHandle, uint exitCode);
    }
}
