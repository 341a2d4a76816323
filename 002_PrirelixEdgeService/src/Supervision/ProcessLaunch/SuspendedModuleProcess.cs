/*
 * Holds the process and thread handles of a suspended child and makes sure they are either handed
 * off or terminated and closed. All access goes through ownershipLock. WithHandles lends the
 * handles to a callback. DetachForJobActivation moves them out to a new owner. Dispose or the
 * finalizer terminates the process, waits for it to exit and closes the handles. After a detach or
 * a dispose the handles field is null, so later WithHandles or detach calls throw
 * ObjectDisposedException and a further dispose does nothing.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

/// <summary>
/// Owns the handles returned by CreateProcess. Its references never leave the supervision layer.
/// </summary>
internal sealed class SuspendedModuleProcess: IDisposable
{
    /// <summary>
    /// Upper bound on the wait for exit after TerminateProcess. A process still running after this
    /// wait is reported as ProcessCleanupFailed.
    /// </summary>
    private static readonly TimeSpan TerminationTimeout = TimeSpan.FromSeconds(5);

    private readonly IWindowsProcessNativeApi nativeApi;
    private NativeSuspendedProcessHandles? handles;
    private readonly object ownershipLock = new();

    internal SuspendedModuleProcess(
        IWindowsProcessNativeApi nativeApi,
        NativeSuspendedProcessHandles handles)
    {
        this.nativeApi = nativeApi ?? throw new ArgumentNullException(nameof(nativeApi));
        this.handles = handles ?? throw new ArgumentNullException(nameof(handles));
        ProcessId = handles.ProcessId;
        ThreadId = handles.ThreadId;
    }

    /// <summary>
    /// Runs only if neither Dispose nor DetachForJobActivation suppressed finalization. It still
    /// terminates the process but never lets an exception escape.
    /// </summary>
    ~SuspendedModuleProcess()
    {
        try
        {
            DisposeCore(throwOnFailure: false);
        }
        catch
        {
            // Unobserved finalizer exceptions would terminate the service host process.
        }
    }

    internal uint ProcessId { get; }

    internal uint ThreadId { get; }

    internal T WithHandles<T>(Func<SafeKernelHandle, SafeKernelHandle, T> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        lock (ownershipLock)
        {
            var owned = handles ?? throw new ObjectDisposedException(nameof(SuspendedModuleProcess));
            // The callback runs while the lock is held, so a concurrent Dispose or detach waits
            // for it to finish. The handles must not be kept beyond the callback.
            return operation(owned.ProcessHandle, owned.ThreadHandle);
        }
    }

    public void Dispose()
    {
        DisposeCore(throwOnFailure: true);
        GC.SuppressFinalize(this);
    }

    internal NativeSuspendedProcessHandles DetachForJobActivation()
    {
        lock (ownershipLock)
        {
            var owned = handles;
            if (owned is null)
            {
                throw new ObjectDisposedException(nameof(SuspendedModuleProcess));
            }

            handles = null;
            // After a detach this object owns nothing, so the finalizer must not run. Cleanup
            // falls to the receiver of the returned handles.
            GC.SuppressFinalize(this);
            return owned;
        }
    }

    private void DisposeCore(bool throwOnFailure)
    {
        lock (ownershipLock)
        {
            var owned = handles;
            if (owned is null)
            {
                return;
            }

            // Clearing the field before cleanup makes any later Dispose or finalizer run a no-op,
            // even if this cleanup throws.
            handles = null;
            CleanupOwnedHandles(nativeApi, owned, throwOnFailure);
        }
    }

    /// <summary>
    /// Takes the handles directly rather than from an instance, so it also works on handles that no
    /// longer belong to one.
    /// </summary>
    internal static void CleanupOwnedHandles(
        IWindowsProcessNativeApi nativeApi,
        NativeSuspendedProcessHandles ownedHandles,
        bool throwOnFailure = true,
        bool terminateProcess = true)
    {
        if (!terminateProcess)
        {
            // Only the handles are closed. The caller ends the process another way, so there is
            // no exit to wait for and nothing that can fail.
            ownedHandles.Dispose();
            return;
        }

        // Only the last outcome is kept. A successful wait clears an earlier termination error,
        // because the process did exit. A failed or timed-out wait replaces any earlier error.
        ModuleProcessLaunchException? cleanupFailure = null;
        try
        {
            try
            {
                // Best-effort requested termination; teardown still owns the authoritative wait.
                nativeApi.TerminateProcess(ownedHandles.ProcessHandle);
            }
            catch (WindowsProcessNativeException exception)
            {
                cleanupFailure = new ModuleProcessLaunchException(
                    ModuleProcessLaunchFailureReason.ProcessCleanupFailed,
                    exception.NativeErrorCode);
            }
            catch (Exception exception) when (!IsFatal(exception))
            {
                cleanupFailure = new ModuleProcessLaunchException(
                    ModuleProcessLaunchFailureReason.ProcessCleanupFailed);
            }

            try
            {
                var exited = nativeApi.WaitForExit(
                    ownedHandles.ProcessHandle,
                    TerminationTimeout);
                cleanupFailure = exited
                    ? null
                    : new ModuleProcessLaunchException(
                        ModuleProcessLaunchFailureReason.ProcessCleanupFailed);
            }
            catch (WindowsProcessNativeException exception)
            {
                cleanupFailure = new ModuleProcessLaunchException(
                    ModuleProcessLaunchFailureReason.ProcessCleanupFailed,
                    exception.NativeErrorCode);
            }
            catch (Exception exception) when (!IsFatal(exception))
            {
                cleanupFailure = new ModuleProcessLaunchException(
                    ModuleProcessLaunchFailureReason.ProcessCleanupFailed);
            }
        }
        finally
        {
            // The handles are closed whether or not termination and the wait succeeded, and before
            // any failure is thrown.
            ownedHandles.Dispose();
        }

        // With throwOnFailure false, as in the finalizer, failures are silently dropped.
        if (throwOnFailure && cleanupFailure is not null)
        {
            throw cleanupFailure;
        }
    }

    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or
            StackOverflowException or
            AccessViolationException;
}
