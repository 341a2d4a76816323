using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

/// <summary>
/// Holds no instance state, only constants, so every member works purely on its arguments and one
/// instance can serve several callers.
/// </summary>
internal sealed class WindowsProcessNativeApi : IWindowsProcessNativeApi
{
    /// <summary>
    /// Attribute bits tested on each TokenGroup; IsSidEnabled and IsSidDenyOnly always read both
    /// flags together to decide what role a group plays.
    /// </summary>
    private const uint GroupEnabled = 0x0000_0004;
    private const uint GroupUseForDenyOnly = 0x0000_0010;
    /// <summary>
    /// Exit code given to every child this class terminates, whether through TerminateProcess or
    /// during creation cleanup, so GetExitCode reports 1 for a forced stop.
    /// </summary>
    private const uint TerminatedProcessExitCode = 1;
    /// <summary>
    /// Largest timeout WaitForExit passes on. It is one below uint.MaxValue, which
    /// WaitForSingleObject treats as an infinite wait, so a finite TimeSpan can never become an
    /// unbounded wait.
    /// </summary>
    private const uint MaximumFiniteWaitMilliseconds = 0xFFFF_FFFE;
    /// <summary>
    /// Query lets VerifyToken read the service's own token; Duplicate and AssignPrimary are the
    /// extra rights a token needs to be used as the source for restriction and process creation.
    /// </summary>
    private const WindowsProcessNativeMethods.TokenAccessRights RequiredTokenAccess =
        WindowsProcessNativeMethods.TokenAccessRights.AssignPrimary
            | WindowsProcessNativeMethods.TokenAccessRights.Duplicate
            | WindowsProcessNativeMethods.TokenAccessRights.Query;
    /// <summary>
    /// A child's token is opened only for inspection, so query rights alone are requested.
    /// </summary>
    private const WindowsProcessNativeMethods.TokenAccessRights QueryTokenAccess =
        WindowsProcessNativeMethods.TokenAccessRights.Query;
    internal const string ChangeNotifyPrivilegeName = "SeChangeNotifyPrivilege";

    /// <summary>
    /// Opens the service process's own token with RequiredTokenAccess; the caller owns the returned
    /// handle and must dispose it.
    /// </summary>
    public SafeKernelHandle OpenCurrentPrimaryToken()
    {
        SafeKernelHandle tokenHandle;
        if (!WindowsProcessNativeMethods.OpenProcessToken(
                WindowsProcessNativeMethods.GetCurrentProcess(),
                RequiredTokenAccess,
                out tokenHandle))
        {
            // The error is read before any other call, so the Dispose below cannot overwrite it;
            // the same order is kept in every failure path of this class.
            var error = Marshal.GetLastWin32Error();
            // The marshaller may still have produced a wrapper on failure; disposing it here keeps
            // the failure path from leaving anything open.
            tokenHandle?.Dispose();
            throw NativeFailure(WindowsProcessNativeFailureReason.OpenCurrentTokenFailed, error);
        }

        // A call that reports success but yields a null, invalid or closed handle still counts as
        // a failure, reported with no Win32 code.
        return RequireValidOwnedHandle(tokenHandle, WindowsProcessNativeFailureReason.OpenCurrentTokenFailed);
    }

    /// <summary>
    /// Opens the token of a process the caller already holds, with query rights only, which is all
    /// VerifyToken needs.
    /// </summary>
    public SafeKernelHandle OpenProcessPrimaryToken(SafeKernelHandle processHandle)
    {
        ValidateHandle(processHandle, nameof(processHandle));

        SafeKernelHandle tokenHandle;
        if (!WindowsProcessNativeMethods.OpenProcessTokenFromHandle(
                processHandle,
                QueryTokenAccess,
                out tokenHandle))
        {
            var error = Marshal.GetLastWin32Error();
            tokenHandle?.Dispose();
            throw NativeFailure(WindowsProcessNativeFailureReason.OpenProcessTokenFailed, error);
        }

        return RequireValidOwnedHandle(tokenHandle, WindowsProcessNativeFailureReason.OpenProcessTokenFailed);
    }

    /// <summary>
    /// Signals by throwing rather than returning false: a mismatch raises TokenVerificationFailed,
    /// while a non-fatal error while reading or comparing becomes TokenInspectionFailed, so callers
    /// can tell a wrong token from an unreadable one.
    /// </summary>
    public void VerifyToken(SafeKernelHandle tokenHandle, TokenVerificationRequirements requirements)
    {
        ValidateHandle(tokenHandle, nameof(tokenHandle));
        ArgumentNullException.ThrowIfNull(requirements);

        try
        {
            // The whole token is read before any comparison starts, so a token that cannot be
            // fully parsed fails as an inspection problem, never as a mismatch.
            var snapshot = ReadTokenSnapshot(tokenHandle);
            if (!Matches(snapshot, requirements))
            {
                throw NativeFailure(WindowsProcessNativeFailureReason.TokenVerificationFailed);
            }
        }
        catch (WindowsProcessNativeException)
        {
            // Failures that are already classified, including the mismatch just thrown and native
            // errors from reading or privilege lookup, pass through with their reason and code
            // unchanged.
            throw;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            // Any other non-fatal exception, for example an OverflowException from a bad count or
            // one raised while building a SID, loses its detail and becomes TokenInspectionFailed;
            // fatal ones propagate as they are.
            throw NativeFailure(WindowsProcessNativeFailureReason.TokenInspectionFailed);
        }
    }

    /// <summary>
    /// Builds a new restricted token from the source token and returns it owned by the caller; the
    /// source handle stays open and remains the caller's to dispose.
    /// </summary>
    public SafeKernelHandle CreateRestrictedToken(
        SafeKernelHandle sourceTokenHandle,
        TokenRestrictionRequest request)
    {
        ValidateHandle(sourceTokenHandle, nameof(sourceTokenHandle));
        ArgumentNullException.ThrowIfNull(request);
        // Only one request shape is accepted: DisableMaximumPrivileges as the sole option, exactly
        // one SID to disable and no restricting SIDs. A request with two SIDs to disable, or with
        // a single restricting SID, throws here before any native memory is allocated.
        if (request.Options != TokenRestrictionOptions.DisableMaximumPrivileges
            || request.SidsToDisable.Count != 1
            || request.SidsToRestrict.Count != 0)
        {
            throw new ArgumentException(
                "Restricted token request does not match the module security policy.",
                nameof(request));
        }

        // Both arrays are built even though the restrict list is empty; an empty list leaves
        // Pointer at zero, which agrees with the zero count passed next to it.
        using var disableSids = new UnmanagedSidAndAttributesArray(request.SidsToDisable);
        using var restrictSids = new UnmanagedSidAndAttributesArray(request.SidsToRestrict);
        // The zero count and null pointer in the middle form the empty privileges-to-delete list
        // of the native call; the two counts are checked casts of the list sizes, here 1 and 0.
        if (!WindowsProcessNativeMethods.CreateRestrictedToken(
                sourceTokenHandle,
                request.Options,
                checked((uint)request.SidsToDisable.Count),
                disableSids.Pointer,
                0,
                nint.Zero,
                checked((uint)request.SidsToRestrict.Count),
                restrictSids.Pointer,
                out var restrictedTokenHandle))
        {
            var error = Marshal.GetLastWin32Error();
            restrictedTokenHandle?.Dispose();
            throw NativeFailure(WindowsProcessNativeFailureReason.RestrictedTokenCreationFailed, error);
        }

        return RequireValidOwnedHandle(
            restrictedTokenHandle,
            WindowsProcessNativeFailureReason.RestrictedTokenCreationFailed);
    }

    /// <summary>
    /// Launches the child under the given token with a fixed policy: suspended, in its own process
    /// group, with a Unicode environment, no window, and only the three standard handles
    /// inheritable. On success the caller owns the returned process, thread and parent read ends;
    /// once a child exists, any later failure first tries to terminate it before the exception
    /// escapes.
    /// </summary>
    public NativeSuspendedProcessHandles CreateSuspendedProcess(
        SafeKernelHandle tokenHandle,
        SuspendedProcessCreationRequest request)
    {
        ValidateHandle(tokenHandle, nameof(tokenHandle));
        ArgumentNullException.ThrowIfNull(request);
        // Policy is checked on the request and again on the ProcessStartInfo it produces, so both
        // must match the fixed launch shape before any native resource is created.
        ValidateCreationPolicy(request);

        var startInfo = request.CreateStartInfo();
        ValidateStartInfo(startInfo);
        var commandLine = WindowsCommandLine.Create(startInfo);
        // Stays null until OwnCreatedProcess succeeds; both the finally block and the final return
        // rely on that to know whether a child is currently owned by this method.
        NativeSuspendedProcessHandles? ownedHandles = null;
        // Disposing the pipes closes the parent's copies of the child-facing ends; the read ends
        // survive only if DetachParentReads has already moved them out.
        using (var childOutputPipes = CreateChildOutputPipes())
        using (var handleAttributeList = NativeStartupAttributeList.Create(
                   [
                       childOutputPipes.StandardInput,
                       childOutputPipes.StandardOutputWrite,
                       childOutputPipes.StandardErrorWrite
                   ]))
        {
            // The environment block is created once the pipes and attribute list exist, so a
            // failure creating those leaves no block behind; the finally below frees it.
            var environment = WindowsEnvironmentBlock.Create(request.Environment);
            try
            {
                // These are raw handle values borrowed from the pipe wrappers, which stay open
                // until the using block ends, after the child has already inherited them.
                var startupInfo = new WindowsProcessNativeMethods.NativeStartupInfoEx
                {
                    StartupInfo =
                    {
                        Size = ExtendedStartupInfoSize,
                        Flags = WindowsProcessNativeMethods.StartfUseStandardHandles,
                        StandardInput = childOutputPipes.StandardInput.DangerousGetHandle(),
                        StandardOutput = childOutputPipes.StandardOutputWrite.DangerousGetHandle(),
                        StandardError = childOutputPipes.StandardErrorWrite.DangerousGetHandle()
                    },
                    AttributeList = handleAttributeList.Pointer
                };
                // inheritHandles must be true for the handle list to apply, and the attribute list
                // limits inheritance to the three standard handles. ExtendedStartupInfoPresent is
                // added here because ValidateCreationPolicy demands that the request options equal
                // a set without it.
                if (!WindowsProcessNativeMethods.CreateProcessAsUserExtended(
                        tokenHandle,
                        startInfo.FileName,
                        commandLine,
                        nint.Zero,
                        nint.Zero,
                        inheritHandles: true,
                        request.Options | SuspendedProcessCreationOptions.ExtendedStartupInfoPresent,
                        environment.Pointer,
                        startInfo.WorkingDirectory,
                        ref startupInfo,
                        out var processInformation))
                {
                    var error = Marshal.GetLastWin32Error();
                    // Even though the call failed, any usable handle it wrote is closed so a
                    // failed launch leaks no process or thread handle.
                    DisposeReturnedHandles(processInformation);
                    throw NativeFailure(WindowsProcessNativeFailureReason.ProcessCreationFailed, error);
                }

                // DetachParentReads runs only after creation succeeded, so on the failure path
                // above the read ends are still owned by the pipes and are closed along with them.
                ownedHandles = OwnCreatedProcess(
                    processInformation,
                    childOutputPipes.DetachParentReads(),
                    request.ModuleId,
                    request.LogsDirectory);
            }
            finally
            {
                // Only a failure to free the environment block is handled here; exceptions from
                // the try body pass through this finally untouched.
                try
                {
                    environment.Dispose();
                }
                catch (Exception exception)
                {
                    // If the child had already been handed to ownedHandles, it is terminated and
                    // its handles released, because the method is about to throw and nothing else
                    // would hold them.
                    WindowsProcessNativeException? terminationFailure = null;
                    if (ownedHandles is not null)
                    {
                        try
                        {
                            TerminateCreatedProcess(ownedHandles.ProcessHandle);
                        }
                        catch (WindowsProcessNativeException terminationException)
                        {
                            terminationFailure = terminationException;
                        }
                        finally
                        {
                            ownedHandles.Dispose();
                            ownedHandles = null;
                        }
                    }

                    // Fatal errors rethrow the original exception after cleanup; otherwise a
                    // termination failure takes precedence over the generic creation failure,
                    // since it means the child may still be running.
                    if (IsFatal(exception))
                    {
                        throw;
                    }
                    throw terminationFailure ?? NativeFailure(
                        WindowsProcessNativeFailureReason.ProcessCreationFailed);
                }
            }
        }

        // A null here is reported as a creation failure rather than returned, so callers never
        // receive null.
        return ownedHandles
               ?? throw NativeFailure(WindowsProcessNativeFailureReason.ProcessCreationFailed);
    }

    /// <summary>
    /// Value written into StartupInfo.Size; together with ExtendedStartupInfoPresent it tells the
    /// native call that the larger structure, with its attribute list, is being passed.
    /// </summary>
    internal static uint ExtendedStartupInfoSize =>
        checked((uint)Marshal.SizeOf<WindowsProcessNativeMethods.NativeStartupInfoEx>());

    /// <summary>
    /// Forcibly ends the process with exit code 1 and reports failure with the Win32 error; it does
    /// not wait for the process to finish exiting.
    /// </summary>
    public void TerminateProcess(SafeKernelHandle processHandle)
    {
        ValidateHandle(processHandle, nameof(processHandle));
        if (!WindowsProcessNativeMethods.TerminateProcess(
                processHandle,
                TerminatedProcessExitCode))
        {
            throw NativeFailure(
                WindowsProcessNativeFailureReason.ProcessTerminationFailed,
                Marshal.GetLastWin32Error());
        }
    }

    /// <summary>
    /// Returns true once the process has exited and false on timeout; a failed wait or an
    /// unexpected result throws.
    /// </summary>
    public bool WaitForExit(SafeKernelHandle processHandle, TimeSpan timeout)
    {
        ValidateHandle(processHandle, nameof(processHandle));
        // NaN, negative values and anything above MaximumFiniteWaitMilliseconds are refused, so
        // every accepted value maps to a finite native timeout.
        var milliseconds = timeout.TotalMilliseconds;
        if (double.IsNaN(milliseconds)
            || milliseconds < 0
            || milliseconds > MaximumFiniteWaitMilliseconds)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        // Rounding up keeps a sub-millisecond timeout from becoming a zero-length poll: 0.2 ms
        // waits 1 ms, while 1500.0 ms waits exactly 1500 ms.
        var nativeTimeout = checked((uint)Math.Ceiling(milliseconds));
        var result = WindowsProcessNativeMethods.WaitForSingleObject(processHandle, nativeTimeout);
        // 0 means the process handle was signalled and uint.MaxValue is the native wait-failed
        // value, which comes with a Win32 error; any other result throws with no error code.
        return result switch
        {
            0 => true,
            WindowsProcessNativeMethods.WaitTimeout => false,
            uint.MaxValue => throw NativeFailure(
                WindowsProcessNativeFailureReason.ProcessWaitFailed,
                Marshal.GetLastWin32Error()),
            _ => throw NativeFailure(WindowsProcessNativeFailureReason.ProcessWaitFailed)
        };
    }

    /// <summary>
    /// Returns the raw native code; while the process is still running the call reports the native
    /// still-active value instead of failing, so the result is only meaningful after WaitForExit
    /// returned true.
    /// </summary>
    public uint GetExitCode(SafeKernelHandle processHandle)
    {
        ValidateHandle(processHandle, nameof(processHandle));
        if (!WindowsProcessNativeMethods.GetExitCodeProcess(processHandle, out var exitCode))
        {
            throw NativeFailure(
                WindowsProcessNativeFailureReason.ProcessExitCodeQueryFailed,
                Marshal.GetLastWin32Error());
        }

        return exitCode;
    }

    /// <summary>
    /// Holds the five pipe-related handles between their creation and the launch: the inheritable
    /// NUL input and the two write ends go to the child, while the two non-inheritable read ends
    /// stay with the parent.
    /// </summary>
    private sealed class ChildOutputPipes : IDisposable
    {
        internal ChildOutputPipes(
            SafeKernelHandle standardInput,
            SafeKernelHandle standardOutputRead,
            SafeKernelHandle standardOutputWrite,
            SafeKernelHandle standardErrorRead,
            SafeKernelHandle standardErrorWrite)
        {
            StandardInput = standardInput;
            StandardOutputRead = standardOutputRead;
            StandardOutputWrite = standardOutputWrite;
            StandardErrorRead = standardErrorRead;
            StandardErrorWrite = standardErrorWrite;
        }

        internal SafeKernelHandle StandardInput { get; }
        internal SafeKernelHandle StandardOutputWrite { get; }
        internal SafeKernelHandle StandardErrorWrite { get; }
        /// <summary>
        /// Settable so DetachParentReads can clear them; null means ownership has passed to a
        /// ChildOutputReadHandles.
        /// </summary>
        private SafeKernelHandle? StandardOutputRead { get; set; }
        private SafeKernelHandle? StandardErrorRead { get; set; }

        /// <summary>
        /// Works once only: a second call finds null and throws InvalidOperationException. After
        /// it, Dispose no longer closes the read ends.
        /// </summary>
        internal ChildOutputReadHandles DetachParentReads()
        {
            var detached = new ChildOutputReadHandles(
                StandardOutputRead ?? throw new InvalidOperationException(),
                StandardErrorRead ?? throw new InvalidOperationException());
            StandardOutputRead = null;
            StandardErrorRead = null;
            return detached;
        }

        public void Dispose()
        {
            // The child receives only the input and write ends; the parent's
            // copies are closed once process creation has completed.
            StandardInput.Dispose();
            StandardOutputWrite.Dispose();
            StandardErrorWrite.Dispose();
            // Null-conditional because after a successful launch the read ends have already been
            // detached.
            StandardOutputRead?.Dispose();
            StandardErrorRead?.Dispose();
        }
    }

    /// <summary>
    /// Owns the parent's two read ends from DetachParentReads until OwnCreatedProcess either moves
    /// them into NativeSuspendedProcessHandles or disposes them on failure.
    /// </summary>
    private sealed class ChildOutputReadHandles : IDisposable
    {
        internal ChildOutputReadHandles(
            SafeKernelHandle standardOutput,
            SafeKernelHandle standardError)
        {
            StandardOutput = standardOutput;
            StandardError = standardError;
        }

        internal SafeKernelHandle StandardOutput { get; }
        internal SafeKernelHandle StandardError { get; }

        public void Dispose()
        {
            StandardOutput.Dispose();
            StandardError.Dispose();
        }
    }

    /// <summary>
    /// Turns the raw process information into owned wrappers and packs them with the read ends,
    /// module id and logs directory. If anything fails it tries to terminate the child, closes
    /// every handle and both read ends, and throws, so the caller never receives a partly owned
    /// child.
    /// </summary>
    private static NativeSuspendedProcessHandles OwnCreatedProcess(
        WindowsProcessNativeMethods.NativeProcessInformation information,
        ChildOutputReadHandles outputReads,
        string moduleId,
        string logsDirectory)
    {
        // Native zero/-1 handles are invalid everywhere; recognizing them before
        // SafeKernelHandle construction allows deterministic process cleanup.
        if (IsInvalidRawHandle(information.Process) || IsInvalidRawHandle(information.Thread))
        {
            // The read ends are closed first, since they serve no purpose once the child is
            // abandoned.
            outputReads.Dispose();
            var closeError = TerminateAndCloseRawResult(information);
            // A termination error takes precedence: ProcessTerminationFailed tells the caller a
            // child may still exist, while a clean kill falls through to ProcessCreationFailed.
            if (closeError is { } nonZeroCloseError)
            {
                throw NativeFailure(
                    WindowsProcessNativeFailureReason.ProcessTerminationFailed,
                    nonZeroCloseError);
            }

            throw NativeFailure(WindowsProcessNativeFailureReason.ProcessCreationFailed);
        }

        // Each wrapper variable is nulled once ownership has moved on, so the catch block can tell
        // which raw handles still need closing and which wrappers must be disposed.
        SafeKernelHandle? processHandle = null;
        SafeKernelHandle? threadHandle = null;
        try
        {
            processHandle = new SafeKernelHandle(information.Process, ownsHandle: true);
            threadHandle = new SafeKernelHandle(information.Thread, ownsHandle: true);
            var handles = new NativeSuspendedProcessHandles(
                processHandle,
                threadHandle,
                information.ProcessId,
                information.ThreadId,
                outputReads.StandardOutput,
                outputReads.StandardError,
                moduleId,
                logsDirectory);
            processHandle = null;
            threadHandle = null;
            // Ownership of both output ends moves into the returned handles only
            // after they have been constructed.
            outputReads = null!;
            return handles;
        }
        catch (Exception exception)
        {
            // Termination uses the raw handle because processHandle may not have been built yet;
            // the error is captured at once, before later calls can overwrite it.
            var terminateSucceeded = WindowsProcessNativeMethods.TerminateProcessRaw(
                information.Process,
                TerminatedProcessExitCode);
            var terminateError = terminateSucceeded ? 0 : Marshal.GetLastWin32Error();
            outputReads.Dispose();
            // Inside this catch a null wrapper can only mean its constructor never ran, so the raw
            // handle is closed directly; an existing wrapper owns the handle and is disposed
            // instead, never both.
            if (threadHandle is null)
            {
                WindowsProcessNativeMethods.CloseHandle(information.Thread);
            }
            else
            {
                threadHandle.Dispose();
            }

            if (processHandle is null)
            {
                WindowsProcessNativeMethods.CloseHandle(information.Process);
            }
            else
            {
                processHandle.Dispose();
            }

            // Fatal errors keep the original exception; otherwise a failed termination is reported
            // in its place, and a successful one rethrows whatever broke the handover.
            if (IsFatal(exception))
            {
                throw;
            }
            if (!terminateSucceeded)
            {
                throw NativeFailure(
                    WindowsProcessNativeFailureReason.ProcessTerminationFailed,
                    terminateError);
            }
            throw;
        }
    }

    /// <summary>
    /// Cleans up a child whose handles are not both usable: it terminates through the process
    /// handle if that one is valid and closes each valid handle. Returns null when no termination
    /// error occurred, which includes the case where the process handle itself is unusable and
    /// nothing could be terminated.
    /// </summary>
    private static int? TerminateAndCloseRawResult(
        WindowsProcessNativeMethods.NativeProcessInformation information)
    {
        int? terminateError = null;
        if (!IsInvalidRawHandle(information.Process)
            && !WindowsProcessNativeMethods.TerminateProcessRaw(
                information.Process,
                TerminatedProcessExitCode))
        {
            terminateError = Marshal.GetLastWin32Error();
        }

        // Closing a validated native process handle cannot throw; preserving a
        // terminate failure ensures success is never reported for an unsafe child.
        if (!IsInvalidRawHandle(information.Thread))
        {
            WindowsProcessNativeMethods.CloseHandle(information.Thread);
        }
        if (!IsInvalidRawHandle(information.Process))
        {
            WindowsProcessNativeMethods.CloseHandle(information.Process);
        }

        return terminateError;
    }

    /// <summary>
    /// Treats both 0 and -1 as unusable raw handles; DisposeReturnedHandles applies the same two
    /// values inline.
    /// </summary>
    private static bool IsInvalidRawHandle(nint handle)
    {
        return handle is 0 or -1;
    }

    /// <summary>
    /// Same call as TerminateProcess without argument validation, used on cleanup paths where the
    /// wrapper is already known to be owned.
    /// </summary>
    private static void TerminateCreatedProcess(SafeKernelHandle processHandle)
    {
        if (!WindowsProcessNativeMethods.TerminateProcess(
                processHandle,
                TerminatedProcessExitCode))
        {
            throw NativeFailure(
                WindowsProcessNativeFailureReason.ProcessTerminationFailed,
                Marshal.GetLastWin32Error());
        }
    }

    /// <summary>
    /// Wrapping each usable raw handle in a using-scoped SafeKernelHandle closes it immediately;
    /// the thread is closed before the process.
    /// </summary>
    private static void DisposeReturnedHandles(
        WindowsProcessNativeMethods.NativeProcessInformation information)
    {
        if (information.Thread != nint.Zero && information.Thread != new nint(-1))
        {
            using var thread = new SafeKernelHandle(information.Thread, ownsHandle: true);
        }
        if (information.Process != nint.Zero && information.Process != new nint(-1))
        {
            using var process = new SafeKernelHandle(information.Process, ownsHandle: true);
        }
    }

    /// <summary>
    /// Compares the options for exact equality, not as a subset: asking for Suspended alone, or
    /// adding any extra flag, fails. The request must also want no inheritance, null security
    /// attributes and null standard handles, because this class supplies its own handle list and
    /// standard handles.
    /// </summary>
    private static void ValidateCreationPolicy(SuspendedProcessCreationRequest request)
    {
        const SuspendedProcessCreationOptions required =
            SuspendedProcessCreationOptions.Suspended
            | SuspendedProcessCreationOptions.NewProcessGroup
            | SuspendedProcessCreationOptions.UnicodeEnvironment
            | SuspendedProcessCreationOptions.NoWindow;
        if (request.Options != required
            || request.InheritHandles
            || !request.UseNullProcessSecurityAttributes
            || !request.UseNullThreadSecurityAttributes
            || !request.UseNullStandardHandles)
        {
            throw new ArgumentException(
                "Process creation request does not match the native security policy.",
                nameof(request));
        }
    }

    /// <summary>
    /// The child's I/O is wired by this class, not by ProcessStartInfo, so shell execution,
    /// redirection and separate Arguments are all refused; the file and working directory must be
    /// canonical absolute paths, and the file name must not end in a separator.
    /// </summary>
    private static void ValidateStartInfo(ProcessStartInfo startInfo)
    {
        if (startInfo.UseShellExecute
            || !startInfo.CreateNoWindow
            || startInfo.RedirectStandardInput
            || startInfo.RedirectStandardOutput
            || startInfo.RedirectStandardError
            || !string.IsNullOrEmpty(startInfo.Arguments)
            || !IsCanonicalAbsolutePath(startInfo.FileName, allowDirectory: false)
            || !IsCanonicalAbsolutePath(startInfo.WorkingDirectory, allowDirectory: true))
        {
            throw new ArgumentException("ProcessStartInfo violates launcher policy.", nameof(startInfo));
        }
    }

    /// <summary>
    /// Opens the NUL device for input and creates two anonymous pipes, then sets inheritance so
    /// only the child-facing ends are inheritable. Locals are nulled once ChildOutputPipes owns
    /// them, so the finally closes everything on failure and nothing on success.
    /// </summary>
    private static ChildOutputPipes CreateChildOutputPipes()
    {
        SafeKernelHandle? nullInput = null;
        SafeKernelHandle? outputRead = null;
        SafeKernelHandle? outputWrite = null;
        SafeKernelHandle? errorRead = null;
        SafeKernelHandle? errorWrite = null;

        try
        {
            // The child's standard input is the NUL device, so any read from it reports end of
            // file immediately.
            nullInput = WindowsProcessNativeMethods.CreateFile(
                "NUL",
                0x8000_0000,
                0,
                nint.Zero,
                WindowsProcessNativeMethods.OpenExisting,
                WindowsProcessNativeMethods.FileAttributeNormal,
                nint.Zero);
            if (nullInput.IsInvalid)
            {
                // Disposed here and again by the finally; a second Dispose of a SafeHandle does
                // nothing.
                nullInput.Dispose();
                throw NativeFailure(
                    WindowsProcessNativeFailureReason.ProcessCreationFailed,
                    Marshal.GetLastWin32Error());
            }
            // Both pipes start non-inheritable because of the null security attributes; the read
            // ends are explicitly cleared and the three child-facing handles made inheritable. The
            // first failing step short-circuits the rest and reports its Win32 error.
            if (!WindowsProcessNativeMethods.CreatePipe(out outputRead, out outputWrite, nint.Zero, 0)
                || !WindowsProcessNativeMethods.CreatePipe(out errorRead, out errorWrite, nint.Zero, 0)
                || !WindowsProcessNativeMethods.SetHandleInformation(outputRead, WindowsProcessNativeMethods.HandleFlagInherit, 0)
                || !WindowsProcessNativeMethods.SetHandleInformation(errorRead, WindowsProcessNativeMethods.HandleFlagInherit, 0)
                || !WindowsProcessNativeMethods.SetHandleInformation(
                       nullInput,
                       WindowsProcessNativeMethods.HandleFlagInherit,
                       WindowsProcessNativeMethods.HandleFlagInherit)
                || !WindowsProcessNativeMethods.SetHandleInformation(
                       outputWrite,
                       WindowsProcessNativeMethods.HandleFlagInherit,
                       WindowsProcessNativeMethods.HandleFlagInherit)
                || !WindowsProcessNativeMethods.SetHandleInformation(
                       errorWrite,
                       WindowsProcessNativeMethods.HandleFlagInherit,
                       WindowsProcessNativeMethods.HandleFlagInherit))
            {
                throw NativeFailure(
                    WindowsProcessNativeFailureReason.ProcessCreationFailed,
                    Marshal.GetLastWin32Error());
            }

            var handles = new ChildOutputPipes(nullInput, outputRead, outputWrite, errorRead, errorWrite);
            nullInput = null;
            outputRead = null;
            outputWrite = null;
            errorRead = null;
            errorWrite = null;
            return handles;
        }
        finally
        {
            nullInput?.Dispose();
            outputRead?.Dispose();
            outputWrite?.Dispose();
            errorRead?.Dispose();
            errorWrite?.Dispose();
        }
    }

    /// <summary>
    /// Accepts a path only if GetFullPath returns it unchanged apart from letter case, so relative
    /// segments and non-canonical separators are refused; for example C:\App\run.exe passes, while
    /// C:\App\..\run.exe fails. Empty, whitespace-only, NUL-containing and double-quote-containing
    /// paths are rejected outright.
    /// </summary>
    private static bool IsCanonicalAbsolutePath(string path, bool allowDirectory)
    {
        if (string.IsNullOrWhiteSpace(path)
            || path.Contains('\0', StringComparison.Ordinal)
            || path.Contains('"', StringComparison.Ordinal)
            || !Path.IsPathFullyQualified(path)
            || (!allowDirectory && Path.EndsInDirectorySeparator(path)))
        {
            return false;
        }

        try
        {
            // Case is ignored in the comparison, and any non-fatal exception from GetFullPath
            // turns into a plain false.
            return string.Equals(path, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false on the first unmet requirement, checking in order: token type, user SID,
    /// restriction state, per-SID group roles and forbidden groups, then the exact restricting SID
    /// set, then the exact privilege set if one is given.
    /// </summary>
    private static bool Matches(TokenSnapshot snapshot, TokenVerificationRequirements requirements)
    {
        // && binds tighter than ||, so each restriction clause is tested as a pair: Restricted
        // requires IsRestricted, Unrestricted requires its absence, and any other value imposes
        // neither.
        if (requirements.RequiredTokenType != RequiredTokenType.Primary
            || snapshot.TokenType != WindowsProcessNativeMethods.NativeTokenType.Primary
            || !snapshot.UserSid.Equals(requirements.RequiredUserSid)
            || requirements.ExpectedRestriction == ExpectedTokenRestriction.Restricted
            && !snapshot.IsRestricted
            || requirements.ExpectedRestriction == ExpectedTokenRestriction.Unrestricted
            && snapshot.IsRestricted
            || requirements.RequiredEnabledSids.Any(required => !snapshot.IsSidEnabled(required))
            || requirements.RequiredDenyOnlySids.Any(required => !snapshot.IsSidDenyOnly(required))
            || requirements.ForbiddenGroupSids.Any(snapshot.ContainsGroupSid))
        {
            return false;
        }

        // Empty collections are exact claims: a least-privilege token must not
        // retain restricting SIDs or privileges beyond those required.
        var exactRestrictingSids = ToSidSet(requirements.ExactRestrictingSids);
        // The count comparison is a quick exit; SetEquals then demands exactly the same members,
        // compared case-insensitively by string form.
        if (snapshot.RestrictingSids.Count != exactRestrictingSids.Count
            || !snapshot.RestrictingSids.SetEquals(exactRestrictingSids))
        {
            return false;
        }

        // A null privilege list skips the privilege check entirely, whereas an empty list demands
        // a token that holds no privileges at all.
        if (requirements.ExactPrivilegeNames is null)
        {
            return true;
        }

        var exactPrivileges = new HashSet<ulong>();
        foreach (var privilegeName in requirements.ExactPrivilegeNames)
        {
            // Lookup uses our fixed names and fails closed on native errors.
            if (!WindowsProcessNativeMethods.LookupPrivilegeValue(null, privilegeName, out var luid))
            {
                throw NativeFailure(
                    WindowsProcessNativeFailureReason.TokenInspectionFailed,
                    Marshal.GetLastWin32Error());
            }
            // A name listed twice, or two names that resolve to the same LUID, makes the
            // requirement inconsistent, and the match fails instead of throwing.
            if (!exactPrivileges.Add(ToUInt64(luid)))
            {
                return false;
            }
        }

        // Privileges are compared as packed LUID values, so both sides must resolve to the same
        // numbers on this machine.
        return snapshot.Privileges.Count == exactPrivileges.Count
               && snapshot.Privileges.SetEquals(exactPrivileges);
    }

    /// <summary>
    /// Queries all five information classes, each in its own buffer that is freed when the method
    /// returns, then parses them into a TokenSnapshot whose SIDs are managed copies and stay valid
    /// after the buffers are gone.
    /// </summary>
    private static TokenSnapshot ReadTokenSnapshot(SafeKernelHandle tokenHandle)
    {
        using var user = QueryTokenInformation(
            tokenHandle,
            WindowsProcessNativeMethods.TokenInformationClass.TokenUser);
        using var groups = QueryTokenInformation(
            tokenHandle,
            WindowsProcessNativeMethods.TokenInformationClass.TokenGroups);
        using var restrictedSids = QueryTokenInformation(
            tokenHandle,
            WindowsProcessNativeMethods.TokenInformationClass.TokenRestrictedSids);
        using var privileges = QueryTokenInformation(
            tokenHandle,
            WindowsProcessNativeMethods.TokenInformationClass.TokenPrivileges);
        using var tokenType = QueryTokenInformation(
            tokenHandle,
            WindowsProcessNativeMethods.TokenInformationClass.TokenType);
        // Only these two buffers are size-checked here; ReadGroups and ReadPrivileges check the
        // buffers they parse themselves.
        if (user.ValidByteLength
            < Marshal.SizeOf<WindowsProcessNativeMethods.NativeSidAndAttributes>()
            || tokenType.ValidByteLength < sizeof(int))
        {
            throw NativeFailure(WindowsProcessNativeFailureReason.TokenInspectionFailed);
        }

        var userInfo = Marshal.PtrToStructure<WindowsProcessNativeMethods.NativeSidAndAttributes>(
            user.Pointer);
        var userSid = ReadSid(userInfo.Sid);
        var groupList = ReadGroups(groups);
        var restrictingSidList = ReadGroups(restrictedSids);
        // Restricting SIDs that collapse when placed in the case-insensitive set would change the
        // count, and that is treated as a malformed token.
        var restrictingSidStrings = ToSidSet(restrictingSidList.Select(group => group.Sid));
        if (restrictingSidStrings.Count != restrictingSidList.Count)
        {
            throw NativeFailure(WindowsProcessNativeFailureReason.TokenInspectionFailed);
        }
        var privilegeSet = ReadPrivileges(privileges);
        // The token type is read as a 32-bit value from the start of its buffer.
        var nativeTokenType = (WindowsProcessNativeMethods.NativeTokenType)Marshal.ReadInt32(tokenType.Pointer);
        // A token counts as restricted exactly when it carries at least one restricting SID.
        return new TokenSnapshot(
            userSid,
            groupList,
            restrictingSidStrings,
            privilegeSet,
            nativeTokenType,
            restrictingSidStrings.Count != 0);
    }

    /// <summary>
    /// Parses a groups layout: a 32-bit count followed by an array at the Groups field offset. With
    /// an offset of 8 and 16-byte elements, a count of 2 requires 8 + 2 × 16 = 40 valid bytes.
    /// </summary>
    private static IReadOnlyList<TokenGroup> ReadGroups(NativeBuffer buffer)
    {
        if (buffer.ValidByteLength < sizeof(uint))
        {
            throw NativeFailure(WindowsProcessNativeFailureReason.TokenInspectionFailed);
        }

        // The count is read as a signed int, so a value with its top bit set is negative and the
        // checked cast throws OverflowException, which VerifyToken reports as
        // TokenInspectionFailed.
        var count = checked((uint)Marshal.ReadInt32(buffer.Pointer));
        var arrayOffset = Marshal.OffsetOf<WindowsProcessNativeMethods.NativeTokenGroups>("Groups").ToInt32();
        var elementSize = Marshal.SizeOf<WindowsProcessNativeMethods.NativeSidAndAttributes>();
        EnsureArrayFits(count, arrayOffset, elementSize, buffer.ValidByteLength);
        var groups = new TokenGroup[checked((int)count)];
        for (var index = 0; index < groups.Length; index++)
        {
            var nativeGroup = Marshal.PtrToStructure<WindowsProcessNativeMethods.NativeSidAndAttributes>(
                IntPtr.Add(buffer.Pointer, checked(arrayOffset + index * elementSize)));
            groups[index] = new TokenGroup(ReadSid(nativeGroup.Sid), nativeGroup.Attributes);
        }

        // Duplicate SIDs, compared by string form ignoring case, mark the token as malformed, so
        // the later Any and All lookups see each SID at most once.
        if (groups.Select(group => group.Sid.Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() != groups.Length)
        {
            throw NativeFailure(WindowsProcessNativeFailureReason.TokenInspectionFailed);
        }
        return groups;
    }

    /// <summary>
    /// Parses a privileges layout the same way as ReadGroups and returns the packed LUIDs; a
    /// duplicate here throws, unlike a duplicate in the requirements, which only fails the match.
    /// </summary>
    private static HashSet<ulong> ReadPrivileges(NativeBuffer buffer)
    {
        if (buffer.ValidByteLength < sizeof(uint))
        {
            throw NativeFailure(WindowsProcessNativeFailureReason.TokenInspectionFailed);
        }

        var count = checked((uint)Marshal.ReadInt32(buffer.Pointer));
        var arrayOffset = Marshal.OffsetOf<WindowsProcessNativeMethods.NativeTokenPrivileges>("Privileges")
            .ToInt32();
        var elementSize = Marshal.SizeOf<WindowsProcessNativeMethods.NativeLuidAndAttributes>();
        EnsureArrayFits(count, arrayOffset, elementSize, buffer.ValidByteLength);
        var privileges = new HashSet<ulong>();
        for (var index = 0; index < (int)count; index++)
        {
            var nativePrivilege = Marshal.PtrToStructure<WindowsProcessNativeMethods.NativeLuidAndAttributes>(
                IntPtr.Add(buffer.Pointer, checked(arrayOffset + index * elementSize)));
            if (!privileges.Add(ToUInt64(nativePrivilege.Luid)))
            {
                throw NativeFailure(WindowsProcessNativeFailureReason.TokenInspectionFailed);
            }
        }

        return privileges;
    }

    /// <summary>
    /// Copies the SID bytes into a managed SecurityIdentifier so the result stays usable after the
    /// native buffer is freed.
    /// </summary>
    private static SecurityIdentifier ReadSid(nint sidPointer)
    {
        if (sidPointer == nint.Zero || !WindowsProcessNativeMethods.IsValidSid(sidPointer))
        {
            throw NativeFailure(WindowsProcessNativeFailureReason.TokenInspectionFailed);
        }

        // The length must be nonzero and fit in an int before it is used to size the managed
        // array.
        var length = WindowsProcessNativeMethods.GetLengthSid(sidPointer);
        if (length == 0 || length > int.MaxValue)
        {
            throw NativeFailure(WindowsProcessNativeFailureReason.TokenInspectionFailed);
        }

        var sidBytes = new byte[(int)length];
        Marshal.Copy(sidPointer, sidBytes, 0, sidBytes.Length);
        return new SecurityIdentifier(sidBytes, 0);
    }

    /// <summary>
    /// Returns a buffer holding one token information class with its valid length recorded; the
    /// caller must dispose it. The probe call must fail with ErrorInsufficientBuffer and report a
    /// positive size, so a success, another error or a zero size all count as an inspection
    /// failure.
    /// </summary>
    private static NativeBuffer QueryTokenInformation(
        SafeKernelHandle tokenHandle,
        WindowsProcessNativeMethods.TokenInformationClass informationClass)
    {
        // Calling GetTokenInformation with a null buffer establishes the required
        // allocation; the native API does not return useful data without a buffer.
        if (WindowsProcessNativeMethods.GetTokenInformation(
                tokenHandle,
                informationClass,
                nint.Zero,
                0,
                out var requiredLength)
            || Marshal.GetLastWin32Error()
            != WindowsProcessNativeMethods.ErrorInsufficientBuffer
            || requiredLength <= 0)
        {
            throw NativeFailure(
                WindowsProcessNativeFailureReason.TokenInspectionFailed,
                Marshal.GetLastWin32Error());
        }
        var buffer = new NativeBuffer(requiredLength);
        try
        {
            // A reported length that is zero or larger than the allocation is rejected, so
            // ValidByteLength always stays within the allocated block.
            if (!WindowsProcessNativeMethods.GetTokenInformation(
                    tokenHandle,
                    informationClass,
                    buffer.Pointer,
                    buffer.ByteLength,
                    out var returnedLength)
                || returnedLength <= 0
                || returnedLength > buffer.ByteLength)
            {
                throw NativeFailure(
                    WindowsProcessNativeFailureReason.TokenInspectionFailed,
                    Marshal.GetLastWin32Error());
            }
            // Parsers bound their reads by ValidByteLength, not ByteLength.
            buffer.SetValidByteLength(returnedLength);
            return buffer;
        }
        catch
        {
            buffer.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Computes the array end in 64 bits so a large count cannot wrap: a count of 200,000,000 with
    /// 16-byte elements is 3,200,000,000 bytes, which is beyond int but exact as a long, and is
    /// then rejected against the buffer length. Rejecting counts above int.MaxValue also keeps the
    /// callers' later int casts in range.
    /// </summary>
    private static void EnsureArrayFits(uint count, int offset, int elementSize, int byteLength)
    {
        if (offset < 0
            || elementSize <= 0
            || count > int.MaxValue
            || offset + checked((long)count * elementSize) > byteLength)
        {
            throw NativeFailure(WindowsProcessNativeFailureReason.TokenInspectionFailed);
        }
    }

    /// <summary>
    /// Keys SIDs by their string form ignoring case, so sets built from requirements and from the
    /// token compare the same way.
    /// </summary>
    private static HashSet<string> ToSidSet(IEnumerable<SecurityIdentifier> sids)
    {
        return new HashSet<string>(sids.Select(sid => sid.Value), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Packs HighPart into the upper 32 bits and LowPart into the lower 32 bits, giving each LUID a
    /// single ulong key; HighPart 1 with LowPart 5 gives 4294967301.
    /// </summary>
    private static ulong ToUInt64(WindowsProcessNativeMethods.NativeLuid luid)
    {
        return ((ulong)(uint)luid.HighPart << 32) | luid.LowPart;
    }

    /// <summary>
    /// Disposes whatever handle it rejects, so callers only have to throw.
    /// </summary>
    private static SafeKernelHandle RequireValidOwnedHandle(
        SafeKernelHandle? handle,
        WindowsProcessNativeFailureReason reason)
    {
        if (handle is null || handle.IsInvalid || handle.IsClosed)
        {
            handle?.Dispose();
            throw NativeFailure(reason);
        }

        return handle;
    }

    /// <summary>
    /// Checks caller-supplied handles: null raises ArgumentNullException and an invalid or closed
    /// handle raises ArgumentException, which keeps caller mistakes separate from native failures.
    /// </summary>
    private static void ValidateHandle(SafeKernelHandle handle, string parameterName)
    {
        ArgumentNullException.ThrowIfNull(handle, parameterName);
        if (handle.IsInvalid || handle.IsClosed)
        {
            throw new ArgumentException("Kernel handle is invalid.", parameterName);
        }
    }

    /// <summary>
    /// Exceptions of these three types are never converted into a failure reason by this class;
    /// they always propagate as they are, sometimes after cleanup.
    /// </summary>
    private static bool IsFatal(Exception exception)
    {
        return exception is OutOfMemoryException
            or StackOverflowException
            or AccessViolationException;
    }

    /// <summary>
    /// A code of 0 means no Win32 error was available, as with policy or parsing failures.
    /// </summary>
    private static WindowsProcessNativeException NativeFailure(
        WindowsProcessNativeFailureReason reason,
        int nativeErrorCode = 0) => new(reason, nativeErrorCode);

    /// <summary>
    /// An AllocHGlobal block sized by the probe call; ValidByteLength stays 0 until
    /// SetValidByteLength is called, so a parser handed an unset buffer sees no valid bytes and
    /// throws.
    /// </summary>
    private sealed class NativeBuffer : IDisposable
    {
        internal NativeBuffer(int byteLength)
        {
            ByteLength = byteLength;
            Pointer = Marshal.AllocHGlobal(byteLength);
        }

        internal nint Pointer { get; private set; }
        internal int ByteLength { get; }
        internal int ValidByteLength { get; private set; }

        internal void SetValidByteLength(int validByteLength)
        {
            if (validByteLength <= 0 || validByteLength > ByteLength)
            {
                throw new ArgumentOutOfRangeException(nameof(validByteLength));
            }
            ValidByteLength = validByteLength;
        }

        /// <summary>
        /// Pointer is cleared before freeing, so a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            var pointer = Pointer;
            Pointer = nint.Zero;
            if (pointer != nint.Zero)
            {
                Marshal.FreeHGlobal(pointer);
            }
        }
    }

    /// <summary>
    /// Attributes holds the raw group flag bits that TokenSnapshot tests against GroupEnabled and
    /// GroupUseForDenyOnly.
    /// </summary>
    private sealed record TokenGroup(SecurityIdentifier Sid, uint Attributes);

    /// <summary>
    /// Owns a one-entry process attribute list that carries a handle list, plus the unmanaged array
    /// of handle values that the list points at; the using block in CreateSuspendedProcess keeps
    /// both alive until process creation has returned.
    /// </summary>
    private sealed class NativeStartupAttributeList : IDisposable
    {
        private nint pointer;
        private nint handles;

        private NativeStartupAttributeList(nint pointer, nint handles)
        {
            this.pointer = pointer;
            this.handles = handles;
        }

        internal nint Pointer => pointer;

        internal static NativeStartupAttributeList Create(
            IReadOnlyList<SafeKernelHandle> allowedHandles)
        {
            // Exactly three usable handles are required, one for each standard stream; anything
            // else is refused before allocation.
            if (allowedHandles.Count != 3
                || allowedHandles.Any(handle => handle is null || handle.IsInvalid))
            {
                throw NativeFailure(WindowsProcessNativeFailureReason.ProcessCreationFailed);
            }

            var requiredBytes = (nint)0;
            // This first call only asks for the required size; its result is ignored, and a size
            // that stays zero means it failed for some other reason.
            WindowsProcessNativeMethods.InitializeProcThreadAttributeList(
                nint.Zero,
                attributeCount: 1,
                reserved: 0,
                ref requiredBytes);
            if (requiredBytes == 0)
            {
                throw NativeFailure(
                    WindowsProcessNativeFailureReason.ProcessCreationFailed,
                    Marshal.GetLastWin32Error());
            }

            var pointer = Marshal.AllocHGlobal(requiredBytes);
            // One pointer-sized slot per handle, so 24 bytes on a 64-bit process.
            var handleArray = Marshal.AllocHGlobal(checked(nint.Size * allowedHandles.Count));
            try
            {
                if (!WindowsProcessNativeMethods.InitializeProcThreadAttributeList(
                        pointer,
                        attributeCount: 1,
                        reserved: 0,
                        ref requiredBytes))
                {
                    throw NativeFailure(
                        WindowsProcessNativeFailureReason.ProcessCreationFailed,
                        Marshal.GetLastWin32Error());
                }

                for (var index = 0; index < allowedHandles.Count; index++)
                {
                    Marshal.WriteIntPtr(
                        handleArray,
                        index * nint.Size,
                        allowedHandles[index].DangerousGetHandle());
                }
                // The handle list is the only attribute, which matches attributeCount 1 in both
                // initialization calls.
                if (!WindowsProcessNativeMethods.UpdateProcThreadAttribute(
                        pointer,
                        flags: 0,
                        WindowsProcessNativeMethods.ProcThreadAttributeHandleList,
                        handleArray,
                        checked(nint.Size * allowedHandles.Count),
                        nint.Zero,
                        nint.Zero))
                {
                    throw NativeFailure(
                        WindowsProcessNativeFailureReason.ProcessCreationFailed,
                        Marshal.GetLastWin32Error());
                }

                return new NativeStartupAttributeList(pointer, handleArray);
            }
            catch
            {
                // Both blocks are released before rethrowing, since no object exists yet to
                // dispose them.
                WindowsProcessNativeMethods.DeleteProcThreadAttributeList(pointer);
                Marshal.FreeHGlobal(pointer);
                Marshal.FreeHGlobal(handleArray);
                throw;
            }
        }

        public void Dispose()
        {
            // Interlocked.Exchange lets Dispose run more than once, even concurrently, while
            // freeing each block only once.
            var attributePointer = Interlocked.Exchange(ref pointer, nint.Zero);
            var handleArray = Interlocked.Exchange(ref handles, nint.Zero);
            if (attributePointer != nint.Zero)
            {
                WindowsProcessNativeMethods.DeleteProcThreadAttributeList(attributePointer);
                Marshal.FreeHGlobal(attributePointer);
            }
            if (handleArray != nint.Zero)
            {
                Marshal.FreeHGlobal(handleArray);
            }
        }
    }

    /// <summary>
    /// An immutable parsed view of a token, read once; Matches queries it without making any
    /// further native calls.
    /// </summary>
    private sealed class TokenSnapshot
    {
        internal TokenSnapshot(
            SecurityIdentifier userSid,
            IReadOnlyList<TokenGroup> groups,
            HashSet<string> restrictingSids,
            HashSet<ulong> privileges,
            WindowsProcessNativeMethods.NativeTokenType tokenType,
            bool isRestricted)
        {
            UserSid = userSid;
            Groups = groups;
            RestrictingSids = restrictingSids;
            Privileges = privileges;
            TokenType = tokenType;
            IsRestricted = isRestricted;
        }

        internal SecurityIdentifier UserSid { get; }
        internal IReadOnlyList<TokenGroup> Groups { get; }
        internal HashSet<string> RestrictingSids { get; }
        internal HashSet<ulong> Privileges { get; }
        internal WindowsProcessNativeMethods.NativeTokenType TokenType { get; }
        internal bool IsRestricted { get; }

        /// <summary>
        /// The user SID counts as enabled on its own; a group counts only if it is enabled and not
        /// deny-only, so a SID carrying both bits is not enabled.
        /// </summary>
        internal bool IsSidEnabled(SecurityIdentifier sid)
        {
            return UserSid.Equals(sid)
                   || Groups.Any(
                       group => group.Sid.Equals(sid)
                                && (group.Attributes & GroupEnabled) != 0
                                && (group.Attributes & GroupUseForDenyOnly) == 0);
        }

        /// <summary>
        /// Deny-only holds only for a group entry with GroupUseForDenyOnly set and GroupEnabled
        /// clear, and only when no entry for that SID is enabled. The user SID never qualifies,
        /// since only groups are checked.
        /// </summary>
        internal bool IsSidDenyOnly(SecurityIdentifier sid)
        {
            // USE_FOR_DENY_ONLY must exist without also being marked enabled:
            // mixed attributes would be ambiguous about the proven SID role.
            return Groups.Any(
                       group => group.Sid.Equals(sid)
                                && (group.Attributes & GroupUseForDenyOnly) != 0
                                && (group.Attributes & GroupEnabled) == 0)
                   && Groups.All(
                       group => !group.Sid.Equals(sid)
                                || (group.Attributes & GroupEnabled) == 0);
        }

        /// <summary>
        /// Matches on presence alone, whatever the attributes, so a forbidden group fails Matches
        /// even when it is deny-only or disabled.
        /// </summary>
        internal bool ContainsGroupSid(SecurityIdentifier sid)
        {
            return Groups.Any(group => group.Sid.Equals(sid));
        }
    }

    /// <summary>
    /// Builds a native SID_AND_ATTRIBUTES array with every Attributes value 0, each entry pointing
    /// at its own unmanaged copy of a SID; an empty list allocates nothing and leaves Pointer at
    /// zero.
    /// </summary>
    private sealed class UnmanagedSidAndAttributesArray : IDisposable
    {
        private readonly List<nint> sidPointers = [];

        internal UnmanagedSidAndAttributesArray(IReadOnlyList<SecurityIdentifier> sids)
        {
            ArgumentNullException.ThrowIfNull(sids);
            if (sids.Count == 0)
            {
                return;
            }

            try
            {
                var structureSize = Marshal.SizeOf<WindowsProcessNativeMethods.NativeSidAndAttributes>();
                Pointer = Marshal.AllocHGlobal(checked(structureSize * sids.Count));
                for (var index = 0; index < sids.Count; index++)
                {
                    var sidBytes = new byte[sids[index].BinaryLength];
                    sids[index].GetBinaryForm(sidBytes, 0);
                    var sidPointer = Marshal.AllocHGlobal(sidBytes.Length);
                    // The pointer is recorded before the copy, so a failure later in the loop
                    // still frees it.
                    sidPointers.Add(sidPointer);
                    Marshal.Copy(sidBytes, 0, sidPointer, sidBytes.Length);
                    // The last argument is false because the destination is fresh memory with no
                    // earlier structure to release.
                    Marshal.StructureToPtr(
                        new WindowsProcessNativeMethods.NativeSidAndAttributes
                        {
                            Sid = sidPointer,
                            Attributes = 0
                        },
                        IntPtr.Add(Pointer, checked(index * structureSize)),
                        false);
                }
            }
            catch
            {
                // Frees whatever was allocated so far, because a constructor that throws leaves
                // the caller no object to dispose.
                Dispose();
                throw;
            }
        }

        internal nint Pointer { get; private set; }

        /// <summary>
        /// Frees the SID copies before the array that points at them; clearing the list and Pointer
        /// makes repeated calls harmless.
        /// </summary>
        public void Dispose()
        {
            foreach (var sidPointer in sidPointers)
            {
                Marshal.FreeHGlobal(sidPointer);
            }
            sidPointers.Clear();

            var pointer = Pointer;
            Pointer = nint.Zero;
            if (pointer != nint.Zero)
            {
                Marshal.FreeHGlobal(pointer);
            }
        }
    }
}
