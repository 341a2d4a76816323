using System.Runtime.InteropServices;

namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

/// <summary>
/// kernel32 job-object and thread declarations behind WindowsJobNativeApi. The limit structures
/// keep the native JOBOBJECT_* layouts, because their size is passed to the native side.
/// </summary>
internal static class WindowsJobNativeMethods
{
    /// <summary>
    /// Selects the extended-limit class, so the structure passed with it must be
    /// NativeJobObjectExtendedLimitInformation.
    /// </summary>
    internal const int ExtendedLimitInformationClass = 9;
    /// <summary>
    /// Set in LimitFlags; when the last handle to the job closes, every process still in the job is
    /// ended.
    /// </summary>
    internal const uint JobObjectLimitKillOnJobClose = 0x0000_2000;
    /// <summary>
    /// Ctrl+Break for GenerateConsoleCtrlEvent, which addresses a process group id rather than one
    /// process.
    /// </summary>
    internal const uint ConsoleCtrlBreakEvent = 1;

    private const string Kernel32 = "kernel32.dll";

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeJobObjectBasicLimitInformation
    {
        internal long PerProcessUserTimeLimit;
        internal long PerJobUserTimeLimit;
        internal uint LimitFlags;
        /// <summary>
        /// nuint fields follow pointer size, so the structure's size differs between 32- and 64-bit
        /// processes; informationLength has to come from Marshal.SizeOf at run time.
        /// </summary>
        internal nuint MinimumWorkingSetSize;
        internal nuint MaximumWorkingSetSize;
        internal uint ActiveProcessLimit;
        internal nuint Affinity;
        internal uint PriorityClass;
        internal uint SchedulingClass;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeIoCounters
    {
        internal ulong ReadOperationCount;
        internal ulong WriteOperationCount;
        internal ulong OtherOperationCount;
        internal ulong ReadTransferCount;
        internal ulong WriteTransferCount;
        internal ulong OtherTransferCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeJobObjectExtendedLimitInformation
    {
        internal NativeJobObjectBasicLimitInformation BasicLimitInformation;
        internal NativeIoCounters IoInfo;
        internal nuint ProcessMemoryLimit;
        internal nuint JobMemoryLimit;
        internal nuint PeakProcessMemoryUsed;
        internal nuint PeakJobMemoryUsed;
    }

    [DllImport(Kernel32, EntryPoint = "CreateJobObjectW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint CreateJobObject(nint jobAttributes, string? name);

    [DllImport(Kernel32, SetLastError = true)]
    internal static extern bool SetInformationJobObject(
        SafeKernelHandle jobHandle,
        int informationClass,
        ref NativeJobObjectExtendedLimitInformation information,
        uint informationLength);

    [DllImport(Kernel32, SetLastError = true)]
    internal static extern bool AssignProcessToJobObject(
        SafeKernelHandle jobHandle,
        SafeKernelHandle processHandle);

    /// <summary>
    /// The return value only says whether the call worked; membership comes back in result.
    /// </summary>
    [DllImport(Kernel32, SetLastError = true)]
    internal static extern bool IsProcessInJob(
        SafeKernelHandle processHandle,
        SafeKernelHandle jobHandle,
        out bool result);

    /// <summary>
    /// Returns the previous suspend count, or uint.MaxValue when the call fails.
    /// </summary>
    [DllImport(Kernel32, SetLastError = true)]
    internal static extern uint ResumeThread(SafeKernelHandle threadHandle);

    [DllImport(Kernel32, SetLastError = true)]
    internal static extern bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint processGroupId);

    [DllImport(Kernel32, SetLastError = true)]
    internal static extern bool TerminateJobObject(SafeKernelHandle jobHandle, uint exitCode);
}
