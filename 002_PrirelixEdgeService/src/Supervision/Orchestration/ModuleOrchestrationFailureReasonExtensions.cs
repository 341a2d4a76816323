namespace Prirelix.Edge.Service.Supervision.Orchestration;

internal static class ModuleOrchestrationFailureReasonExtensions
{
    /// <summary>
    /// Stable code of a failure reason, used as the exception message.
    /// </summary>
    internal static string ToCode(this ModuleOrchestrationFailureReason reason) => reason switch
    {
        ModuleOrchestrationFailureReason.UnknownDependency => "edge.module.unknownDependency",
        ModuleOrchestrationFailureReason.DependencyCycle => "edge.module.dependencyCycle",
        _ => throw new ArgumentOutOfRangeException(nameof(reason)),
    };
}
