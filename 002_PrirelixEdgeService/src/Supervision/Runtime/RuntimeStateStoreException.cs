namespace Prirelix.Edge.Service.Supervision.Runtime;

/// <summary>
/// Represents a closed-reason runtime persistence failure that must never disclose rejected data.
/// </summary>
internal sealed class RuntimeStateStoreException(
    RuntimeStateStoreFailureReason reason,
    Exception? inner = null) : Exception("edge.runtime.stateStoreFailure", inner)
{
    internal RuntimeStateStoreFailureReason Reason { get; } = reason;
}
