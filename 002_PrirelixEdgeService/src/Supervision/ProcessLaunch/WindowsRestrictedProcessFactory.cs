/*
 * Starts a module's process suspended, under a restricted token derived from the service's own
 * primary token, and checks each token along the way. CreateSuspended validates the identity and
 * builds requirement objects first. It then opens and verifies the current token, creates and
 * verifies a restricted copy, has the native API create the suspended process, and verifies the
 * token the child actually holds. Every native step goes through Invoke, which maps failures to
 * ModuleProcessLaunchException with that step's reason. Once process handles exist, any failure
 * terminates the child through RollBack before propagating. On success the handles pass to a
 * lease.
 */
using System.Runtime.ExceptionServices;
using System.Security.Principal;

namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

/// <summary>
/// Describes what a token must look like for VerifyToken. The constructor copies every collection
/// and rejects contradictions, so a built instance never asks for a SID to be both enabled and
/// deny-only, or both required and forbidden.
/// </summary>
internal sealed class TokenVerificationRequirements
{
    internal TokenVerificationRequirements(
        RequiredTokenType requiredTokenType,
        ExpectedTokenRestriction expectedRestriction,
        SecurityIdentifier requiredUserSid,
        IEnumerable<SecurityIdentifier> requiredEnabledSids,
        IEnumerable<SecurityIdentifier> requiredDenyOnlySids,
        IEnumerable<SecurityIdentifier> forbiddenGroupSids,
        IEnumerable<SecurityIdentifier> exactRestrictingSids,
        IEnumerable<string>? exactPrivilegeNames)
    {
        RequiredTokenType = requiredTokenType;
        ExpectedRestriction = expectedRestriction;
        RequiredUserSid = requiredUserSid ?? throw new ArgumentNullException(nameof(requiredUserSid));
        RequiredEnabledSids = CopyDistinctSids(requiredEnabledSids, nameof(requiredEnabledSids));
        RequiredDenyOnlySids = CopyDistinctSids(requiredDenyOnlySids, nameof(requiredDenyOnlySids));
        ForbiddenGroupSids = CopyDistinctSids(forbiddenGroupSids, nameof(forbiddenGroupSids));
        ExactRestrictingSids = CopyDistinctSids(exactRestrictingSids, nameof(exactRestrictingSids));
        // A null privilege list stays null rather than becoming an empty list, so the two cases
        // remain distinguishable.
        ExactPrivilegeNames = exactPrivilegeNames is null
            ? null
            : CopyDistinctPrivilegeNames(exactPrivilegeNames);
        // Overlap checks use SecurityIdentifier equality. For example, the same service SID passed
        // in both the enabled and deny-only lists throws here.
        if (RequiredEnabledSids.Any(enabled =>
                RequiredDenyOnlySids.Any(denyOnly => enabled.Equals(denyOnly))))
        {
            throw new ArgumentException("A SID cannot be both enabled and deny-only.");
        }
        // Both required lists are checked against the forbidden list, so a SID required in either
        // state cannot also be forbidden.
        if (RequiredEnabledSids
            .Concat(RequiredDenyOnlySids)
            .Any(required => ForbiddenGroupSids.Any(forbidden => required.Equals(forbidden))))
        {
            throw new ArgumentException("A required group SID cannot also be forbidden.");
        }
    }
    internal RequiredTokenType RequiredTokenType { get; }
    internal ExpectedTokenRestriction ExpectedRestriction { get; }
    internal SecurityIdentifier RequiredUserSid { get; }
    internal IReadOnlyList<SecurityIdentifier> RequiredEnabledSids { get; }
    internal IReadOnlyList<SecurityIdentifier> RequiredDenyOnlySids { get; }
    internal IReadOnlyList<SecurityIdentifier> ForbiddenGroupSids { get; }
    internal IReadOnlyList<SecurityIdentifier> ExactRestrictingSids { get; }
    internal IReadOnlyList<string>? ExactPrivilegeNames { get; }

    /// <summary>
    /// Copies the input once with ToArray, so later changes to the caller's sequence cannot reach
    /// this object, then wraps the copy read-only. The null test runs first and short-circuits, so
    /// a null element gives ArgumentException instead of failing inside Select. Uniqueness compares
    /// SID strings ignoring case. An empty sequence is accepted and gives an empty list. Errors
    /// carry the caller's parameter name.
    /// </summary>
    private static IReadOnlyList<SecurityIdentifier> CopyDistinctSids(
        IEnumerable<SecurityIdentifier> source,
        string parameterName)
    {
        ArgumentNullException.ThrowIfNull(source, parameterName);
        var copied = source.ToArray();
        if (copied.Any(sid => sid is null)
            || copied.Select(sid => sid.Value).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                != copied.Length)
        {
            throw new ArgumentException("SID collection must contain unique values.", parameterName);
        }
        return Array.AsReadOnly(copied);
    }

    /// <summary>
    /// Names must be non-blank and unique under ordinal comparison, so two names differing only in
    /// case both pass.
    /// </summary>
    private static IReadOnlyList<string> CopyDistinctPrivilegeNames(IEnumerable<string> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var copied = source.ToArray();
        if (copied.Any(string.IsNullOrWhiteSpace)
            || copied.Distinct(StringComparer.Ordinal).Count() != copied.Length)
        {
            throw new ArgumentException(
                "Privilege collection must contain unique non-empty names.",
                nameof(source));
        }
        return Array.AsReadOnly(copied);
    }
}

/// <summary>
/// Input for CreateRestrictedToken: options plus the SIDs to disable and the SIDs to add as
/// restricting SIDs. Both lists are copied and checked like the verification requirements, and they
/// are kept disjoint.
/// </summary>
internal sealed class TokenRestrictionRequest
{
    internal TokenRestrictionRequest(
        TokenRestrictionOptions options,
        IEnumerable<SecurityIdentifier> sidsToDisable,
        IEnumerable<SecurityIdentifier> sidsToRestrict)
    {
        Options = options;
        SidsToDisable = CopyDistinctSids(sidsToDisable, nameof(sidsToDisable));
        SidsToRestrict = CopyDistinctSids(sidsToRestrict, nameof(sidsToRestrict));
        if (SidsToDisable.Any(disabled =>
                SidsToRestrict.Any(restricted => disabled.Equals(restricted))))
        {
            throw new ArgumentException("A SID cannot be disabled and restricting.");
        }
    }

    internal TokenRestrictionOptions Options { get; }
    internal IReadOnlyList<SecurityIdentifier> SidsToDisable { get; }
    internal IReadOnlyList<SecurityIdentifier> SidsToRestrict { get; }

    /// <summary>
    /// Same copy-and-check logic as in the verification requirements: nulls and case-insensitive
    /// duplicate SID strings throw, and empty input gives an empty list.
    /// </summary>
    private static IReadOnlyList<SecurityIdentifier> CopyDistinctSids(
        IEnumerable<SecurityIdentifier> source,
        string parameterName)
    {
        ArgumentNullException.ThrowIfNull(source, parameterName);
        var copied = source.ToArray();
        if (copied.Any(sid => sid is null)
            || copied.Select(sid => sid.Value).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                != copied.Length)
        {
            throw new ArgumentException("SID collection must contain unique values.", parameterName);
        }
        return Array.AsReadOnly(copied);
    }
}

/// <summary>
/// Snapshot of a launch plan for the native process-creation call. Arguments and environment pairs
/// are copied into private arrays at construction, so later changes to the plan do not affect this
/// request.
/// </summary>
internal sealed class SuspendedProcessCreationRequest
{
    private readonly string[] arguments;
    private readonly KeyValuePair<string, string>[] environment;

    private SuspendedProcessCreationRequest(ModuleProcessLaunchPlan plan)
    {
        ModuleId = plan.ModuleId;
        LogsDirectory = plan.LogsDirectory;
        ExecutablePath = plan.ExecutablePath;
        WorkingDirectory = plan.WorkingDirectory;
        arguments = plan.Arguments.ToArray();
        environment = plan.Environment
            .Select(pair => new KeyValuePair<string, string>(pair.Key, pair.Value))
            .ToArray();
        Arguments = Array.AsReadOnly(arguments);
        Environment = Array.AsReadOnly(environment);
    }

    internal string ExecutablePath { get; }
    internal string ModuleId { get; }
    internal string LogsDirectory { get; }
    internal string WorkingDirectory { get; }
    internal IReadOnlyList<string> Arguments { get; }
    internal IReadOnlyList<KeyValuePair<string, string>> Environment { get; }
    /// <summary>
    /// Computed on every read, but it is always the same flag combination, independent of the plan.
    /// </summary>
    internal SuspendedProcessCreationOptions Options =>
        SuspendedProcessCreationOptions.Suspended
        | SuspendedProcessCreationOptions.NewProcessGroup
        | SuspendedProcessCreationOptions.UnicodeEnvironment
        | SuspendedProcessCreationOptions.NoWindow;
    internal bool InheritHandles => false;
    internal bool UseNullProcessSecurityAttributes => true;
    internal bool UseNullThreadSecurityAttributes => true;
    internal bool UseNullStandardHandles => true;

    /// <summary>
    /// The only way to build an instance, since the constructor is private. A null plan throws
    /// before any field is read.
    /// </summary>
    internal static SuspendedProcessCreationRequest Create(ModuleProcessLaunchPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return new SuspendedProcessCreationRequest(plan);
    }

    /// <summary>
    /// Builds a fresh ProcessStartInfo from the snapshot on each call, with no shell execution and
    /// no redirected streams.
    /// </summary>
    internal System.Diagnostics.ProcessStartInfo CreateStartInfo()
    {
        var start = new System.Diagnostics.ProcessStartInfo
        {
            FileName = ExecutablePath,
            WorkingDirectory = WorkingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = false,
            RedirectStandardOutput = false,
            RedirectStandardError = false
        };
        // ProcessStartInfo starts out holding the current process's environment, so clearing it
        // first leaves the child only the plan's pairs. Add throws if the plan repeats a key.
        start.Environment.Clear();
        foreach (var pair in environment)
        {
            start.Environment.Add(pair.Key, pair.Value);
        }
        // ArgumentList keeps each argument as a separate item, so the runtime quotes each one
        // instead of splitting a single command-line string.
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }
        return start;
    }
}

/// <summary>
/// Holds the handles and ids of a just-created suspended process. It also holds optional pipe read
/// ends, plus the module id and logs directory needed to build an output lease.
/// </summary>
internal sealed class NativeSuspendedProcessHandles : IDisposable
{
    internal NativeSuspendedProcessHandles(
        SafeKernelHandle processHandle,
        SafeKernelHandle threadHandle,
        uint processId,
        uint threadId,
        SafeKernelHandle? standardOutputReadHandle = null,
        SafeKernelHandle? standardErrorReadHandle = null,
        string? moduleId = null,
        string? logsDirectory = null)
    {
        ProcessHandle = processHandle ?? throw new ArgumentNullException(nameof(processHandle));
        ThreadHandle = threadHandle ?? throw new ArgumentNullException(nameof(threadHandle));
        ProcessId = processId;
        ThreadId = threadId;
        StandardOutputReadHandle = standardOutputReadHandle;
        StandardErrorReadHandle = standardErrorReadHandle;
        ModuleId = moduleId;
        LogsDirectory = logsDirectory;
    }

    internal SafeKernelHandle ProcessHandle { get; }
    internal SafeKernelHandle ThreadHandle { get; }
    internal uint ProcessId { get; }
    internal uint ThreadId { get; }
    internal SafeKernelHandle? StandardOutputReadHandle { get; }
    internal SafeKernelHandle? StandardErrorReadHandle { get; }
    internal string? ModuleId { get; }
    internal string? LogsDirectory { get; }

    /// <summary>
    /// Returns a lease only when both pipe handles and both strings are present. If any one is null
    /// or empty, it returns null. The lease gets the same handle objects held here, and null as its
    /// last argument.
    /// </summary>
    internal ChildOutputPipeLease? DetachChildOutput()
    {
        if (StandardOutputReadHandle is null ||
            StandardErrorReadHandle is null ||
            string.IsNullOrEmpty(ModuleId) ||
            string.IsNullOrEmpty(LogsDirectory))
        {
            return null;
        }

        return new ChildOutputPipeLease(
            ModuleId,
            LogsDirectory,
            StandardOutputReadHandle,
            StandardErrorReadHandle,
            null);
    }

    /// <summary>
    /// Disposes the thread handle before the process handle, then whichever pipe handles exist.
    /// </summary>
    public void Dispose()
    {
        ThreadHandle.Dispose();
        ProcessHandle.Dispose();
        StandardOutputReadHandle?.Dispose();
        StandardErrorReadHandle?.Dispose();
    }
}

/// <summary>
/// The message is fixed, so callers read Reason and NativeErrorCode. Invoke copies the code into
/// the launch exception it throws.
/// </summary>
internal sealed class WindowsProcessNativeException : Exception
{
    internal WindowsProcessNativeException(
        WindowsProcessNativeFailureReason reason,
        int nativeErrorCode)
        : base("edge.process.nativeFailure")
    {
        Reason = reason;
        NativeErrorCode = nativeErrorCode;
    }

    internal WindowsProcessNativeFailureReason Reason { get; }
    internal int NativeErrorCode { get; }
}

internal sealed class WindowsRestrictedProcessFactory : IRestrictedModuleProcessFactory
{
    private readonly IWindowsProcessNativeApi nativeApi;
    /// <summary>
    /// Turns native handles into the returned lease. It can be replaced through the constructor;
    /// otherwise CreateLease builds a SuspendedModuleProcess.
    /// </summary>
    private readonly Func<IWindowsProcessNativeApi, NativeSuspendedProcessHandles, SuspendedModuleProcess>
        createLease;

    internal WindowsRestrictedProcessFactory(
        IWindowsProcessNativeApi nativeApi,
        Func<IWindowsProcessNativeApi, NativeSuspendedProcessHandles, SuspendedModuleProcess>? createLease =
            null)
    {
        this.nativeApi = nativeApi ?? throw new ArgumentNullException(nameof(nativeApi));
        this.createLease = createLease ?? CreateLease;
    }

    /// <summary>
    /// Requirement and request objects are built before any native call, so a bad identity fails
    /// with nothing to release. For example, a null service SID is rejected by CopyDistinctSids
    /// with an ArgumentException that Invoke does not wrap.
    /// </summary>
    public SuspendedModuleProcess CreateSuspended(
        ModuleProcessLaunchPlan plan,
        ModuleProcessSecurityIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(identity);
        ValidateIdentity(plan.ModuleId, identity);
        var sourceRequirements = SourceRequirements(identity);
        var restrictedRequirements = RestrictedRequirements(identity);
        var restrictionRequest = RestrictionRequest(identity);

        // A null token is treated like a thrown failure and reported as SourceTokenUnavailable.
        // The using declarations keep both tokens open until the method ends, which is after the
        // child has been created.
        using var sourceToken = Invoke(
            () => nativeApi.OpenCurrentPrimaryToken(),
            ModuleProcessLaunchFailureReason.SourceTokenUnavailable)
            ?? throw Failure(ModuleProcessLaunchFailureReason.SourceTokenUnavailable);
        // The source token is checked for the account SID as user and the service SID enabled. A
        // mismatch stops the launch before any restricted token exists.
        Invoke(() => nativeApi.VerifyToken(sourceToken, sourceRequirements),
            ModuleProcessLaunchFailureReason.SourceTokenInvalid);

        // The restriction request disables the service SID. The check that follows expects that
        // SID as deny-only, with exactly one named privilege.
        using var restrictedToken = Invoke(
            () => nativeApi.CreateRestrictedToken(sourceToken, restrictionRequest),
            ModuleProcessLaunchFailureReason.RestrictedTokenUnavailable)
            ?? throw Failure(ModuleProcessLaunchFailureReason.RestrictedTokenUnavailable);
        Invoke(() => nativeApi.VerifyToken(restrictedToken, restrictedRequirements),
            ModuleProcessLaunchFailureReason.RestrictedTokenInvalid);

        var creationRequest = SuspendedProcessCreationRequest.Create(plan);
        // If creation fails or returns null, no handles exist yet. From the next statement on,
        // failures go through the catch, which terminates and releases the child.
        NativeSuspendedProcessHandles? nativeHandles = Invoke(
            () => nativeApi.CreateSuspendedProcess(restrictedToken, creationRequest),
            ModuleProcessLaunchFailureReason.ProcessCreationFailed)
            ?? throw Failure(ModuleProcessLaunchFailureReason.ProcessCreationFailed);
        try
        {
            // The child's own token is reopened and checked against the restricted requirements,
            // so what is verified is the token the process received, not only the token that was
            // built.
            using var childToken = Invoke(
                () => nativeApi.OpenProcessPrimaryToken(nativeHandles.ProcessHandle),
                ModuleProcessLaunchFailureReason.RestrictedTokenInvalid)
                ?? throw Failure(ModuleProcessLaunchFailureReason.RestrictedTokenInvalid);
            Invoke(() => nativeApi.VerifyToken(childToken, restrictedRequirements),
                ModuleProcessLaunchFailureReason.RestrictedTokenInvalid);

            // A null lease counts as ProcessCreationFailed and reaches the catch with the handles
            // still held here, so the suspended child is terminated.
            var result = createLease(nativeApi, nativeHandles)
                ?? throw Failure(ModuleProcessLaunchFailureReason.ProcessCreationFailed);
            // Clearing the local marks the handles as handed over to the lease.
            nativeHandles = null;
            return result;
        }
        catch (Exception exception)
        {
            RollBack(nativeHandles, exception);
            throw;
        }
    }

    /// <summary>
    /// Terminates the child and releases its handles, then rethrows the original failure through
    /// Rethrow. If cleanup fails and the original error is not fatal, the cleanup error replaces
    /// it: a ModuleProcessLaunchException passes unchanged, and anything else becomes
    /// ProcessCleanupFailed. A fatal cleanup error is not caught. With a fatal original, a
    /// non-fatal cleanup error is dropped.
    /// </summary>
    private void RollBack(
        NativeSuspendedProcessHandles? nativeHandles,
        Exception originalException)
    {
        // With no handles to clean up, only the original error is rethrown.
        if (nativeHandles is null)
        {
            Rethrow(originalException);
        }
        try
        {
            SuspendedModuleProcess.CleanupOwnedHandles(nativeApi, nativeHandles, terminateProcess: true);
        }
        catch (Exception cleanupException) when (!IsFatal(cleanupException))
        {
            if (!IsFatal(originalException))
            {
                throw cleanupException is ModuleProcessLaunchException typedCleanupException
                    ? typedCleanupException
                    : Failure(ModuleProcessLaunchFailureReason.ProcessCleanupFailed);
            }
        }
        Rethrow(originalException);
    }

    private static SuspendedModuleProcess CreateLease(
        IWindowsProcessNativeApi nativeApi,
        NativeSuspendedProcessHandles nativeHandles)
    {
        return new SuspendedModuleProcess(nativeApi, nativeHandles);
    }

    /// <summary>
    /// The unrestricted service token must be primary, have the account SID as user and have the
    /// service SID enabled. No privilege list is imposed.
    /// </summary>
    private static TokenVerificationRequirements SourceRequirements(
        ModuleProcessSecurityIdentity identity) =>
        new(
            RequiredTokenType.Primary,
            ExpectedTokenRestriction.Unrestricted,
            identity.AccountSid,
            requiredEnabledSids: new[] { identity.ServiceSid },
            requiredDenyOnlySids: Array.Empty<SecurityIdentifier>(),
            forbiddenGroupSids: Array.Empty<SecurityIdentifier>(),
            exactRestrictingSids: Array.Empty<SecurityIdentifier>(),
            exactPrivilegeNames: null);

    /// <summary>
    /// Used for both the restricted token and the child's token. These require the same user and
    /// token type as the source, the service SID deny-only instead of enabled, and privileges of
    /// exactly SeChangeNotifyPrivilege. The empty restricting-SID list matches the empty
    /// sidsToRestrict in RestrictionRequest.
    /// </summary>
    private static TokenVerificationRequirements RestrictedRequirements(
        ModuleProcessSecurityIdentity identity) =>
        new(
            RequiredTokenType.Primary,
            ExpectedTokenRestriction.Unrestricted,
            identity.AccountSid,
            requiredEnabledSids: Array.Empty<SecurityIdentifier>(),
            requiredDenyOnlySids: new[] { identity.ServiceSid },
            forbiddenGroupSids: Array.Empty<SecurityIdentifier>(),
            exactRestrictingSids: Array.Empty<SecurityIdentifier>(),
            exactPrivilegeNames: new[] { "SeChangeNotifyPrivilege" });

    /// <summary>
    /// Disables only the service SID and adds no restricting SIDs. The restricted requirements then
    /// expect that SID as deny-only.
    /// </summary>
    private static TokenRestrictionRequest RestrictionRequest(ModuleProcessSecurityIdentity identity) =>
        new(
            TokenRestrictionOptions.DisableMaximumPrivileges,
            sidsToDisable: new[] { identity.ServiceSid },
            sidsToRestrict: Array.Empty<SecurityIdentifier>());

    /// <summary>
    /// Rejects an identity built for another module, using an ordinal, case-sensitive id
    /// comparison. It also rejects an identity whose account and service SIDs are equal, so the
    /// user SID can never be the SID that gets disabled.
    /// </summary>
    private static void ValidateIdentity(
        string moduleId,
        ModuleProcessSecurityIdentity identity)
    {
        if (!string.Equals(moduleId, identity.ModuleId, StringComparison.Ordinal)
            || identity.AccountSid.Equals(identity.ServiceSid))
        {
            throw Failure(ModuleProcessLaunchFailureReason.InvalidSecurityIdentity);
        }
    }

    /// <summary>
    /// Runs one native step and maps its failure. A ModuleProcessLaunchException passes unchanged.
    /// A WindowsProcessNativeException becomes one with the step's reason and the native code. Any
    /// other non-fatal exception becomes one with the reason and no code. Fatal exceptions match no
    /// catch and propagate as they are. A null result is not handled here; callers check it with
    /// ??.
    /// </summary>
    private static T Invoke<T>(
        Func<T> operation,
        ModuleProcessLaunchFailureReason failureReason)
    {
        try
        {
            return operation();
        }
        catch (ModuleProcessLaunchException)
        {
            throw;
        }
        catch (WindowsProcessNativeException nativeException)
        {
            throw new ModuleProcessLaunchException(failureReason, nativeException.NativeErrorCode);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw Failure(failureReason);
        }
    }

    /// <summary>
    /// Adapter for steps that return nothing: wraps the action in a function returning a dummy
    /// true, so it shares the same exception mapping.
    /// </summary>
    private static void Invoke(
        Action operation,
        ModuleProcessLaunchFailureReason failureReason)
    {
        Invoke(() =>
        {
            operation();
            return true;
        }, failureReason);
    }

    /// <summary>
    /// Always throws. A ModuleProcessLaunchException or a fatal exception is rethrown with its
    /// original stack through ExceptionDispatchInfo. A WindowsProcessNativeException becomes
    /// RestrictedTokenInvalid with its native code, and anything else becomes
    /// RestrictedTokenInvalid without one. For example, an InvalidOperationException thrown by
    /// createLease surfaces, after successful cleanup, as RestrictedTokenInvalid.
    /// </summary>
    private static void Rethrow(Exception exception)
    {
        if (exception is ModuleProcessLaunchException typedException)
        {
            ExceptionDispatchInfo.Capture(typedException).Throw();
        }
        if (exception is WindowsProcessNativeException nativeException)
        {
            throw new ModuleProcessLaunchException(
                ModuleProcessLaunchFailureReason.RestrictedTokenInvalid,
                nativeException.NativeErrorCode);
        }
        if (IsFatal(exception))
        {
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
        throw Failure(ModuleProcessLaunchFailureReason.RestrictedTokenInvalid);
    }

    /// <summary>
    /// Only these three types count as fatal. The helpers above pass them through instead of
    /// turning them into launch exceptions.
    /// </summary>
    private static bool IsFatal(Exception exception)
    {
        return exception is OutOfMemoryException
            or StackOverflowException
            or AccessViolationException;
    }

    /// <summary>
    /// Builds a launch exception carrying only a reason. Callers write throw Failure(...), so the
    /// stack trace starts at their throw site.
    /// </summary>
    private static ModuleProcessLaunchException Failure(
        ModuleProcessLaunchFailureReason reason)
    {
        return new ModuleProcessLaunchException(reason);
    }
}
