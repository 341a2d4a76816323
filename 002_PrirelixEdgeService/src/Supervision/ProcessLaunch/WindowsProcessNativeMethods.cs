using System.Runtime.InteropServices;
using System.Text;

namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

/// <summary>
/// kernel32 and advapi32 declarations behind WindowsProcessNativeApi and SafeKernelHandle. Every
/// call sets the last Win32 error, which the callers read right after a failed call.
/// </summary>
internal static class WindowsProcessNativeMethods
{
    /// <summary>
    /// GetTokenInformation fails with this code when the buffer is too small, and returnLength then
    /// holds the size it needs.
    /// </summary>
    internal const int ErrorInsufficientBuffer = 122;
    /// <summary>
    /// What WaitForSingleObject returns when the time runs out before the object is signalled.
    /// </summary>
    internal const uint WaitTimeout = 0x0000_0102;
    internal const uint OpenExisting = 3;
    internal const uint FileAttributeNormal = 0x0000_0080;
    /// <summary>
    /// Used as both mask and flags in SetHandleInformation to make one handle inheritable; clearing
    /// it stops inheritance.
    /// </summary>
    internal const uint HandleFlagInherit = 0x0000_0001;
    /// <summary>
    /// Set in StartupInfo.Flags so the child takes StandardInput, StandardOutput and StandardError
    /// from this structure.
    /// </summary>
    internal const uint StartfUseStandardHandles = 0x0000_0100;
    /// <summary>
    /// Attribute that limits what the child inherits to the handles listed in the attribute list.
    /// </summary>
    internal const nint ProcThreadAttributeHandleList = 0x0002_0002;

    private const string Kernel32 = "kernel32.dll";
    private const string Advapi32 = "advapi32.dll";

    [Flags]
    internal enum TokenAccessRights : uint
    {
        AssignPrimary = 0x0001,
        Duplicate = 0x0002,
        Query = 0x0008,
    }

    /// <summary>
    /// Values of the native TOKEN_INFORMATION_CLASS for the classes the verifier reads.
    /// </summary>
    internal enum TokenInformationClass
    {
        TokenUser = 1,
        TokenGroups = 2,
        TokenPrivileges = 3,
        TokenType = 8,
        TokenRestrictedSids = 11,
    }

    internal enum NativeTokenType
    {
        Primary = 1,
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeLuid
    {
        internal uint LowPart;
        internal int HighPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeLuidAndAttributes
    {
        internal NativeLuid Luid;
        internal uint Attributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeSidAndAttributes
    {
        internal nint Sid;
        internal uint Attributes;
    }

    /// <summary>
    /// TOKEN_GROUPS header with its first array element; the field name Groups is looked up by
    /// Marshal.OffsetOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeTokenGroups
    {
        internal uint GroupCount;
        /// <summary>
        /// Further elements follow in the same buffer. On 64-bit, Groups sits at offset 8 and each
        /// element takes 16 bytes (8 pointer, 4 flags, 4 padding), so element 2 starts at 8 + 32 =
        /// 40.
        /// </summary>
        internal NativeSidAndAttributes Groups;
    }

    /// <summary>
    /// TOKEN_PRIVILEGES header with its first array element; the field name Privileges is looked up
    /// by Marshal.OffsetOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeTokenPrivileges
    {
        internal uint PrivilegeCount;
        /// <summary>
        /// Each element takes 12 bytes with 4-byte alignment, so Privileges sits at offset 4 and
        /// element i at 4 + 12 × i.
        /// </summary>
        internal NativeLuidAndAttributes Privileges;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeStartupInfo
    {
        /// <summary>
        /// With the extended form, Size holds the size of NativeStartupInfoEx so the native side
        /// also reads AttributeList.
        /// </summary>
        internal uint Size;
        internal nint Reserved;
        internal nint Desktop;
        internal nint Title;
        internal uint X;
        internal uint Y;
        internal uint XSize;
        internal uint YSize;
        internal uint XCountChars;
        internal uint YCountChars;
        internal uint FillAttribute;
        internal uint Flags;
        internal ushort ShowWindow;
        internal ushort Reserved2Size;
        internal nint Reserved2;
        internal nint StandardInput;
        internal nint StandardOutput;
        internal nint StandardError;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeStartupInfoEx
    {
        internal NativeStartupInfo StartupInfo;
        internal nint AttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeProcessInformation
    {
        /// <summary>
        /// Raw handles owned by the caller; each must be closed or wrapped, or it leaks.
        /// </summary>
        internal nint Process;
        internal nint Thread;
        internal uint ProcessId;
        internal uint ThreadId;
    }

    [DllImport(Kernel32, SetLastError = true)]
    internal static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Returns a pseudo-handle that needs no closing, which is why OpenProcessToken takes a plain
    /// nint here.
    /// </summary>
    [DllImport(Kernel32, SetLastError = true)]
    internal static extern nint GetCurrentProcess();

    [DllImport(Advapi32, SetLastError = true)]
    internal static extern bool OpenProcessToken(
        nint processHandle,
        TokenAccessRights desiredAccess,
        out SafeKernelHandle tokenHandle);

    /// <summary>
    /// The same native function, declared again so another process's SafeKernelHandle can be
    /// passed.
    /// </summary>
    [DllImport(Advapi32, EntryPoint = "OpenProcessToken", SetLastError = true)]
    internal static extern bool OpenProcessTokenFromHandle(
        SafeKernelHandle processHandle,
        TokenAccessRights desiredAccess,
        out SafeKernelHandle tokenHandle);

    [DllImport(Advapi32, SetLastError = true)]
    internal static extern bool GetTokenInformation(
        SafeKernelHandle tokenHandle,
        TokenInformationClass informationClass,
        nint information,
        int informationLength,
        out int returnLength);

    [DllImport(Advapi32, SetLastError = true)]
    internal static extern bool CreateRestrictedToken(
        SafeKernelHandle existingTokenHandle,
        TokenRestrictionOptions flags,
        uint disableSidCount,
        nint sidsToDisable,
        uint deletePrivilegeCount,
        nint privilegesToDelete,
        uint restrictedSidCount,
        nint sidsToRestrict,
        out SafeKernelHandle newTokenHandle);

    [DllImport(Advapi32, EntryPoint = "LookupPrivilegeValueW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool LookupPrivilegeValue(
        string? systemName,
        string name,
        out NativeLuid luid);

    [DllImport(Advapi32, SetLastError = true)]
    internal static extern bool IsValidSid(nint sid);

    [DllImport(Advapi32, SetLastError = true)]
    internal static extern uint GetLengthSid(nint sid);

    [DllImport(Advapi32, EntryPoint = "CreateProcessAsUserW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool CreateProcessAsUserExtended(
        SafeKernelHandle tokenHandle,
        string? applicationName,
        StringBuilder commandLine,
        nint processAttributes,
        nint threadAttributes,
        bool inheritHandles,
        SuspendedProcessCreationOptions creationFlags,
        nint environment,
        string? currentDirectory,
        ref NativeStartupInfoEx startupInfo,
        out NativeProcessInformation processInformation);

    /// <summary>
    /// Usually called twice: first with a zero list so it fails with ErrorInsufficientBuffer and
    /// returns the needed size, then with a buffer of that size.
    /// </summary>
    [DllImport(Kernel32, SetLastError = true)]
    internal static extern bool InitializeProcThreadAttributeList(
        nint attributeList,
        int attributeCount,
        int reserved,
        ref nint size);

    [DllImport(Kernel32, SetLastError = true)]
    internal static extern bool UpdateProcThreadAttribute(
        nint attributeList,
        uint flags,
        nint attribute,
        nint value,
        nint size,
        nint previousValue,
        nint returnSize);

    /// <summary>
    /// Must run on an initialized list before its memory is freed.
    /// </summary>
    [DllImport(Kernel32, SetLastError = true)]
    internal static extern void DeleteProcThreadAttributeList(nint attributeList);

    /// <summary>
    /// Failure comes back as INVALID_HANDLE_VALUE inside the returned handle, not as an exception.
    /// </summary>
    [DllImport(Kernel32, EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeKernelHandle CreateFile(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        nint securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        nint templateFile);

    /// <summary>
    /// With pipeAttributes zero neither end is inheritable; SetHandleInformation changes that one
    /// handle at a time.
    /// </summary>
    [DllImport(Kernel32, SetLastError = true)]
    internal static extern bool CreatePipe(
        out SafeKernelHandle readPipe,
        out SafeKernelHandle writePipe,
        nint pipeAttributes,
        uint size);

    [DllImport(Kernel32, SetLastError = true)]
    internal static extern bool SetHandleInformation(SafeKernelHandle handle, uint mask, uint flags);

    [DllImport(Kernel32, SetLastError = true)]
    internal static extern bool TerminateProcess(SafeKernelHandle processHandle, uint exitCode);

    /// <summary>
    /// For raw handles from a creation result that has not been wrapped yet.
    /// </summary>
    [DllImport(Kernel32, EntryPoint = "TerminateProcess", SetLastError = true)]
    internal static extern bool TerminateProcessRaw(nint processHandle, uint exitCode);

    [DllImport(Kernel32, SetLastError = true)]
    internal static extern uint WaitForSingleObject(SafeKernelHandle handle, uint milliseconds);

    /// <summary>
    /// A running process reports STILL_ACTIVE (259), which looks the same as a real exit code of
    /// 259 unless the process was waited on first.
    /// </summary>
    [DllImport(Kernel32, SetLastError = true)]
    internal static extern bool GetExitCodeProcess(SafeKernelHandle processHandle, out uint exitCode);
}
