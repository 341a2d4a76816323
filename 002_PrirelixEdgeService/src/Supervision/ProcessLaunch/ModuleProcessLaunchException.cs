/*
 * Carries a launch failure as a reason code and an optional native error code, under one fixed
 * message text, so no path or argument detail enters the exception. SafeCategory folds the
 * detailed reasons into four coarser categories.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

/// <summary>
/// Thrown when a verified module cannot be launched. InnerException is always null.
/// </summary>
internal sealed class ModuleProcessLaunchException: Exception
{
    /// <summary>
    /// The message is the same constant for every reason, and no inner exception is passed to the
    /// base class. Callers tell failures apart by Reason and NativeErrorCode.
    /// </summary>
    internal ModuleProcessLaunchException(
        ModuleProcessLaunchFailureReason reason,
        int? nativeErrorCode = null)
        : base("edge.process.launchFailure")
    {
        Reason = reason;
        NativeErrorCode = nativeErrorCode;
    }

    internal ModuleProcessLaunchFailureReason Reason { get; }

    internal int? NativeErrorCode { get; }

    /// <summary>
    /// Token and boundary reasons map to SecurityBoundaryUnavailable. Identity reasons map to
    /// SecurityIdentityUnavailable. Module, context, argument and environment reasons map to
    /// ExecutionContextUnavailable. Creation, cleanup and activation reasons map to
    /// ProcessCreationFailed. A reason not listed here throws InvalidOperationException when the
    /// property is read, so each new reason needs a mapping.
    /// </summary>
    internal ModuleProcessLaunchFailureCategory SafeCategory => Reason switch
    {
        ModuleProcessLaunchFailureReason.SecurityBoundaryUnavailable
            or ModuleProcessLaunchFailureReason.SourceTokenUnavailable
            or ModuleProcessLaunchFailureReason.SourceTokenInvalid
            or ModuleProcessLaunchFailureReason.RestrictedTokenUnavailable
            or ModuleProcessLaunchFailureReason.RestrictedTokenInvalid =>
            ModuleProcessLaunchFailureCategory.SecurityBoundaryUnavailable,
        ModuleProcessLaunchFailureReason.SecurityIdentityUnavailable
            or ModuleProcessLaunchFailureReason.InvalidSecurityIdentity =>
            ModuleProcessLaunchFailureCategory.SecurityIdentityUnavailable,
        ModuleProcessLaunchFailureReason.UnknownModule
            or ModuleProcessLaunchFailureReason.ExecutionContextUnavailable
            or ModuleProcessLaunchFailureReason.InvalidExecutionContext
            or ModuleProcessLaunchFailureReason.InvalidArguments
            or ModuleProcessLaunchFailureReason.InvalidEnvironment =>
            ModuleProcessLaunchFailureCategory.ExecutionContextUnavailable,
        ModuleProcessLaunchFailureReason.ProcessCreationFailed
            or ModuleProcessLaunchFailureReason.ProcessCleanupFailed
            or ModuleProcessLaunchFailureReason.ProcessActivationFailed =>
            ModuleProcessLaunchFailureCategory.ProcessCreationFailed,
        _ => throw new InvalidOperationException("edge.process.launchFailureCategoryUnavailable")
    };
}
