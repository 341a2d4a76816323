/*
 * Reports a shutdown failure as a reason code plus an optional native error code. The message is
 * one constant for every reason, and no inner exception is set.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

/// <summary>
/// A fixed, secret-safe shutdown failure category.
/// </summary>
internal sealed class ModuleProcessShutdownException: Exception
{
    internal ModuleProcessShutdownException(
        ModuleProcessShutdownFailureReason reason,
        int? nativeErrorCode = null)
        : base("edge.process.shutdownFailure")
    {
        Reason = reason;
        NativeErrorCode = nativeErrorCode;
    }

    internal ModuleProcessShutdownFailureReason Reason { get; }

    internal int? NativeErrorCode { get; }
}
