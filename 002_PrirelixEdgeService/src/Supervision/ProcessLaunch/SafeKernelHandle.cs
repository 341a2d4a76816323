/*
 * Wraps a Windows kernel handle so that it is released through CloseHandle. Zero and minus one
 * count as invalid and are never closed; with ownsHandle false the handle is left open.
 */
using Microsoft.Win32.SafeHandles;

namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

internal sealed class SafeKernelHandle: SafeHandleZeroOrMinusOneIsInvalid
{
    private SafeKernelHandle()
        : base(ownsHandle: true)
    {
    }

    internal SafeKernelHandle(IntPtr handle, bool ownsHandle = true)
        : base(ownsHandle)
    {
        SetHandle(handle);
    }

    protected override bool ReleaseHandle() => WindowsProcessNativeMethods.CloseHandle(handle);
}
