/*
 * Wraps the Win32 job-object, thread and console calls used to launch and supervise a process, and
 * turns each failed call into a WindowsJobNativeException carrying a failure reason and the last
 * Win32 error code. A caller can create a job that kills its processes once its last handle
 * closes, assign a process to it and confirm membership, resume a thread, terminate the job, or
 * send Ctrl+Break to a process group. Every method that takes a handle first rejects null, invalid
 * or closed handles with an argument exception.
 */
using System;
using System.Runtime.InteropServices;

namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

internal sealed class WindowsJobNativeApi : IWindowsJobNativeApi
{
    public SafeKernelHandle CreateJobWithKillOnClose()
    {
        // Passing IntPtr.Zero and null creates an unnamed job with default security.
        var handle = WindowsJobNativeMethods.CreateJobObject(IntPtr.Zero, null);
        if (handle == IntPtr.Zero)
        {
            throw NativeFailure(
                WindowsJobNativeFailureReason.JobCreationFailed,
                Marshal.GetLastWin32Error());
        }

        // The handle is wrapped at once so that it is released if configuring the job throws.
        var safeHandle = new SafeKernelHandle(handle, ownsHandle: true);
        try
        {
            var information = new WindowsJobNativeMethods.NativeJobObjectExtendedLimitInformation
            {
                BasicLimitInformation = new WindowsJobNativeMethods.NativeJobObjectBasicLimitInformation
                {
                    LimitFlags = WindowsJobNativeMethods.JobObjectLimitKillOnJobClose,
                },
            };

            // The length passed must equal the marshaled struct size; checked makes an
            // out-of-range size throw instead of wrapping.
            var expectedLength = checked((uint)Marshal.SizeOf<
                WindowsJobNativeMethods.NativeJobObjectExtendedLimitInformation>());

            var configured = WindowsJobNativeMethods.SetInformationJobObject(
                safeHandle,
                WindowsJobNativeMethods.ExtendedLimitInformationClass,
                ref information,
                expectedLength);
            if (!configured)
            {
                // The error code is read before Dispose, because closing the handle is itself a
                // native call that can overwrite the last error.
                var errorCode = Marshal.GetLastWin32Error();
                safeHandle.Dispose();
                throw NativeFailure(
                    WindowsJobNativeFailureReason.JobConfigurationFailed,
                    errorCode);
            }

            return safeHandle;
        }
        catch
        {
            // Releases the job on any exception, including marshaling errors, so a half-configured
            // job is never handed out.
            safeHandle.Dispose();
            throw;
        }
    }

    public void AssignAndVerify(SafeKernelHandle jobHandle, SafeKernelHandle processHandle)
    {
        ValidateHandle(jobHandle, nameof(jobHandle));
        ValidateHandle(processHandle, nameof(processHandle));

        var assigned = WindowsJobNativeMethods.AssignProcessToJobObject(
            jobHandle,
            processHandle);
        if (!assigned)
        {
            throw NativeFailure(
                WindowsJobNativeFailureReason.JobAssignmentFailed,
                Marshal.GetLastWin32Error());
        }

        // A successful assignment is confirmed by asking Windows whether the process now belongs
        // to this job.
        var verified = WindowsJobNativeMethods.IsProcessInJob(
            processHandle,
            jobHandle,
            out var isInJob);
        if (!verified)
        {
            throw NativeFailure(
                WindowsJobNativeFailureReason.JobVerificationFailed,
                Marshal.GetLastWin32Error());
        }

        if (!isInJob)
        {
            // The query succeeded but reported no membership, so no Win32 error applies and 0 is
            // recorded.
            throw NativeFailure(
                WindowsJobNativeFailureReason.JobVerificationFailed,
                nativeErrorCode: 0);
        }
    }

    public void ResumeThread(SafeKernelHandle threadHandle)
    {
        ValidateHandle(threadHandle, nameof(threadHandle));

        // ResumeThread returns the previous suspend count, or 0xFFFFFFFF on failure; a thread
        // created suspended returns 1 and then runs.
        const uint invalidPreviousSuspendCount = unchecked((uint)-1);
        var result = WindowsJobNativeMethods.ResumeThread(threadHandle);
        if (result == invalidPreviousSuspendCount)
        {
            throw NativeFailure(
                WindowsJobNativeFailureReason.ThreadResumeFailed,
                Marshal.GetLastWin32Error());
        }
    }

    /// <summary>
    /// Sends Ctrl+Break to the console process group whose ID is processId and reports failure as
    /// false instead of throwing.
    /// </summary>
    public bool TrySignalProcessGroup(uint processId)
        => WindowsJobNativeMethods.GenerateConsoleCtrlEvent(
            WindowsJobNativeMethods.ConsoleCtrlBreakEvent,
            processId);

    public void TerminateJob(SafeKernelHandle jobHandle, uint exitCode)
    {
        ValidateHandle(jobHandle, nameof(jobHandle));

        // exitCode becomes the exit code of every process in the job.
        var terminated = WindowsJobNativeMethods.TerminateJobObject(jobHandle, exitCode);
        if (!terminated)
        {
            throw NativeFailure(
                WindowsJobNativeFailureReason.JobTerminationFailed,
                Marshal.GetLastWin32Error());
        }
    }

    private static void ValidateHandle(SafeKernelHandle handle, string parameterName)
    {
        ArgumentNullException.ThrowIfNull(handle, parameterName);
        if (handle.IsInvalid || handle.IsClosed)
        {
            throw new ArgumentException("Kernel handle is invalid.", parameterName);
        }
    }

    private static WindowsJobNativeException NativeFailure(
        WindowsJobNativeFailureReason reason,
        int nativeErrorCode)
        => new(reason, nativeErrorCode);
}

/// <summary>
/// The message is a fixed key, so callers tell failures apart by Reason and NativeErrorCode.
/// </summary>
internal sealed class WindowsJobNativeException : Exception
{
    internal WindowsJobNativeException(
        WindowsJobNativeFailureReason reason,
        int nativeErrorCode)
        : base("edge.process.nativeFailure")
    {
        Reason = reason;
        NativeErrorCode = nativeErrorCode;
    }

    internal WindowsJobNativeFailureReason Reason { get; }

    internal int NativeErrorCode { get; }
}
