/*
 * Exception whose message is the reason's ToCode result, with the reason also kept as a property.
 */
namespace Prirelix.Edge.Service.Supervision.Orchestration;

internal sealed class ModuleOrchestrationException : Exception
{
    public ModuleOrchestrationException(ModuleOrchestrationFailureReason reason)
        : base(reason.ToCode())
    {
        Reason = reason;
    }

    internal ModuleOrchestrationFailureReason Reason { get; }
}
