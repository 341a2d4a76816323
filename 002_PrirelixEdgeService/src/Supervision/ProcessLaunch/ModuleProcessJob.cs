/*
 * Wraps the job handle obtained from CreateJobWithKillOnClose behind a lock, so assignment,
 * termination and disposal never race on it. After Dispose the handle is null and Assign or
 * Terminate throw ObjectDisposedException. The finalizer disposes the handle when Dispose was
 * never called.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

internal sealed class ModuleProcessJob : IDisposable
{
    private readonly object ownershipLock = new();
    private readonly IWindowsJobNativeApi nativeApi;
    private SafeKernelHandle? handle;

    private ModuleProcessJob(IWindowsJobNativeApi nativeApi, SafeKernelHandle handle)
    {
        this.nativeApi = nativeApi;
        this.handle = handle;
    }

    internal static ModuleProcessJob Create(IWindowsJobNativeApi nativeApi)
    {
        ArgumentNullException.ThrowIfNull(nativeApi);
        var jobHandle = nativeApi.CreateJobWithKillOnClose();
        return new ModuleProcessJob(nativeApi, jobHandle);
    }

    internal void Assign(SafeKernelHandle processHandle)
    {
        lock (ownershipLock)
        {
            var ownedHandle = handle ?? throw new ObjectDisposedException(nameof(ModuleProcessJob));
            nativeApi.AssignAndVerify(ownedHandle, processHandle);
        }
    }

    internal void Terminate(uint exitCode)
    {
        lock (ownershipLock)
        {
            var ownedHandle = handle ?? throw new ObjectDisposedException(nameof(ModuleProcessJob));
            nativeApi.TerminateJob(ownedHandle, exitCode);
        }
    }

    public void Dispose()
    {
        lock (ownershipLock)
        {
            var handleToDispose = handle;
            handle = null;
            handleToDispose?.Dispose();
        }
        // Once the handle has been released explicitly, the finalizer has nothing left to do.
        GC.SuppressFinalize(this);
    }

    ~ModuleProcessJob() => handle?.Dispose();
}
