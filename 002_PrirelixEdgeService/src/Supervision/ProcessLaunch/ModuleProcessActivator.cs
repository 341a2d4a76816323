/*
 * Turns a suspended module process into a running one held in a job. It creates a job, takes the
 * handles from the suspended process, assigns the process to the job, starts the output readers
 * and only then resumes the main thread. On success the job, process handle and output lease pass
 * to the returned ManagedModuleProcess. On failure everything created so far is released and the
 * error is mapped to ModuleProcessLaunchException.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

internal sealed class ModuleProcessActivator
{
    private readonly IWindowsProcessNativeApi processNativeApi;
    private readonly IWindowsJobNativeApi jobNativeApi;
    private readonly Func<IWindowsJobNativeApi, ModuleProcessJob> createJob;

    internal ModuleProcessActivator(
        IWindowsProcessNativeApi processNativeApi,
        IWindowsJobNativeApi jobNativeApi,
        Func<IWindowsJobNativeApi, ModuleProcessJob>? createJob = null)
    {
        this.processNativeApi = processNativeApi ?? throw new ArgumentNullException(nameof(processNativeApi));
        this.jobNativeApi = jobNativeApi ?? throw new ArgumentNullException(nameof(jobNativeApi));
        this.createJob = createJob ?? ModuleProcessJob.Create;
    }

    internal ManagedModuleProcess Activate(SuspendedModuleProcess suspended)
    {
        ArgumentNullException.ThrowIfNull(suspended);
        // The job is created before anything is detached, so a failure here leaves the suspended
        // process untouched.
        var job = CreateJobOrFail();
        NativeSuspendedProcessHandles handles;
        try
        {
            handles = suspended.DetachForJobActivation();
        }
        catch
        {
            job.Dispose();
            throw;
        }
        ChildOutputPipeLease? childOutput = null;
        try
        {
            // Assignment comes before the resume, so the child is resumed only once it belongs to
            // the job.
            job.Assign(handles.ProcessHandle);
            childOutput = handles.DetachChildOutput();
            // Readers start before the resume, so output is drained from the child's first write.
            childOutput?.Start();
            jobNativeApi.ResumeThread(handles.ThreadHandle);
        }
        catch (Exception exception)
        {
            // The process is terminated here as well as through the job's kill-on-close, since a
            // failed assignment leaves it outside the job; a cleanup failure does not replace the
            // original one.
            SuspendedModuleProcess.CleanupOwnedHandles(processNativeApi, handles, throwOnFailure: false);
            job.Dispose();
            childOutput?.Dispose();
            // Fatal exceptions are rethrown as they are, after the same cleanup.
            if (IsFatal(exception))
            {
                throw;
            }

            throw Classify(exception);
        }

        // The thread handle is needed only for the resume and is closed here; the process handle
        // passes to the returned object.
        handles.ThreadHandle.Dispose();
        return new ManagedModuleProcess(processNativeApi, jobNativeApi, handles.ProcessHandle, handles.ProcessId, job, childOutput);
    }

    private ModuleProcessJob CreateJobOrFail()
    {
        try
        {
            return createJob(jobNativeApi);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw Classify(exception);
        }
    }

    /// <summary>
    /// Launch exceptions pass through, native job errors keep their error code, and anything else
    /// becomes ProcessActivationFailed with no code.
    /// </summary>
    private static ModuleProcessLaunchException Classify(Exception exception) => exception switch
    {
        ModuleProcessLaunchException launchException => launchException,
        WindowsJobNativeException nativeException => new ModuleProcessLaunchException(
            ModuleProcessLaunchFailureReason.ProcessActivationFailed,
            nativeException.NativeErrorCode),
        _ => Failure(ModuleProcessLaunchFailureReason.ProcessActivationFailed)
    };

    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException;

    private static ModuleProcessLaunchException Failure(ModuleProcessLaunchFailureReason reason) => new(reason, null);
}
