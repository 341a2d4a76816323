/*
 * Owns a launched module's process handle, its job and an optional output lease, and serializes
 * shutdown, health polling and disposal on one lock. Shutdown first signals the process group and
 * waits up to the given timeout. If that does not end the process, it terminates the whole job
 * with exit code 1 and waits up to five more seconds, raising ModuleProcessShutdownException on
 * failure. Once Dispose has nulled the handles, shutdown and polling throw
 * ObjectDisposedException.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

internal sealed class ManagedModuleProcess : IDisposable
{
    private static readonly TimeSpan ForceTerminationTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The exit code handed to job termination when graceful exit does not happen.
    /// </summary>
    private const uint ForcedExitCode = 1;
    private readonly IWindowsProcessNativeApi processNativeApi;
    private readonly IWindowsJobNativeApi jobNativeApi;
    private readonly object ownershipLock = new();
    private SafeKernelHandle? processHandle;
    private ModuleProcessJob? job;
    private readonly IDisposable? childOutput;

    internal ManagedModuleProcess(
        IWindowsProcessNativeApi processNativeApi,
        IWindowsJobNativeApi jobNativeApi,
        SafeKernelHandle processHandle,
        uint processId,
        ModuleProcessJob job,
        IDisposable? childOutput = null)
    {
        this.processNativeApi = processNativeApi ?? throw new ArgumentNullException(nameof(processNativeApi));
        this.jobNativeApi = jobNativeApi ?? throw new ArgumentNullException(nameof(jobNativeApi));
        this.processHandle = processHandle ?? throw new ArgumentNullException(nameof(processHandle));
        this.job = job ?? throw new ArgumentNullException(nameof(job));
        this.childOutput = childOutput;
        ProcessId = processId;
    }

    internal uint ProcessId { get; }

    /// <summary>
    /// A zero timeout still sends the signal but skips the wait, so the call goes straight to
    /// forced termination.
    /// </summary>
    internal ModuleShutdownOutcome RequestBoundedShutdown(TimeSpan gracefulTimeout)
    {
        if (gracefulTimeout < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(gracefulTimeout));
        }

        // The lock is held through both waits, so PollHealth and Dispose on other threads block
        // for up to gracefulTimeout plus five seconds.
        lock (ownershipLock)
        {
            var ownedProcess = processHandle ?? throw new ObjectDisposedException(nameof(ManagedModuleProcess));
            var ownedJob = job ?? throw new ObjectDisposedException(nameof(ManagedModuleProcess));

            if (TryRequestGracefulExit(ownedProcess, gracefulTimeout))
            {
                return ModuleShutdownOutcome.Graceful;
            }

            ForceTerminate(ownedProcess, ownedJob);
            return ModuleShutdownOutcome.Forced;
        }
    }

    public void Dispose()
    {
        lock (ownershipLock)
        {
            var ownedProcess = processHandle;
            var ownedJob = job;
            // Fields are cleared first so a later shutdown or poll sees null and throws
            // ObjectDisposedException instead of using a closed handle.
            processHandle = null;
            job = null;
            // The job goes first, then the process handle, then the output lease, whose Dispose
            // closes the pipes and waits for its readers.
            ownedJob?.Dispose();
            ownedProcess?.Dispose();
            childOutput?.Dispose();
        }
    }

    /// <summary>
    ///     Cheap, ownership-safe snapshot of the process lifetime. Reads never expose or publish handles.
    /// </summary>
    internal ModuleProcessHealthSnapshot PollHealth()
    {
        lock (ownershipLock)
        {
            var ownedProcess = processHandle ?? throw new ObjectDisposedException(nameof(ManagedModuleProcess));
            try
            {
                // A zero timeout makes this a non-blocking check; false means the process is still
                // running.
                if (!processNativeApi.WaitForExit(ownedProcess, TimeSpan.Zero))
                {
                    return ModuleProcessHealthSnapshot.Running();
                }
            }
            catch (Exception exception) when (!IsFatal(exception))
            {
                // A failed wait yields Indeterminate rather than claiming the process is running
                // or gone.
                return ModuleProcessHealthSnapshot.Indeterminate();
            }

            try
            {
                return ModuleProcessHealthSnapshot.Exited(processNativeApi.GetExitCode(ownedProcess));
            }
            catch (Exception exception) when (!IsFatal(exception))
            {
                // The process has exited but its code could not be read, so the snapshot carries a
                // null exit code.
                return ModuleProcessHealthSnapshot.Exited(null);
            }
        }
    }

    private bool TryRequestGracefulExit(SafeKernelHandle ownedProcess, TimeSpan gracefulTimeout)
    {
        var signalAccepted = false;
        try
        {
            // A throwing signal is treated the same as a rejected one.
            signalAccepted = jobNativeApi.TrySignalProcessGroup(ProcessId);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            signalAccepted = false;
        }

        // Without an accepted signal there is nothing to wait for, and a zero timeout leaves no
        // time to wait.
        if (!signalAccepted || gracefulTimeout == TimeSpan.Zero)
        {
            return false;
        }

        try
        {
            return processNativeApi.WaitForExit(ownedProcess, gracefulTimeout);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Every failure here becomes a shutdown exception; only a WindowsJobNativeException keeps its
    /// native error code.
    /// </summary>
    private void ForceTerminate(SafeKernelHandle ownedProcess, ModuleProcessJob ownedJob)
    {
        try
        {
            ownedJob.Terminate(ForcedExitCode);
        }
        catch (WindowsJobNativeException exception)
        {
            throw new ModuleProcessShutdownException(ModuleProcessShutdownFailureReason.ForceTerminationFailed,
                exception.NativeErrorCode);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new ModuleProcessShutdownException(ModuleProcessShutdownFailureReason.ForceTerminationFailed);
        }

        bool exited;
        try
        {
            exited = processNativeApi.WaitForExit(ownedProcess, ForceTerminationTimeout);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            // A wait that throws is reported as a timeout, since the exit could not be confirmed.
            throw new ModuleProcessShutdownException(ModuleProcessShutdownFailureReason.ForceTerminationTimedOut);
        }

        if (!exited)
        {
            throw new ModuleProcessShutdownException(ModuleProcessShutdownFailureReason.ForceTerminationTimedOut);
        }
    }

    /// <summary>
    /// These three propagate unchanged through every exception filter in the class.
    /// </summary>
    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
}
