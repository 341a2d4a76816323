namespace Prirelix.Edge.Service.ControlPipe.Diagnostics;

/// <summary>
/// Ready stand-in collector when no concrete <see cref="IEdgeRuntimeDiagnosticsCollector"/>
/// is registered (mirrors <c>NotComposedEdgeRuntimeRestartCoordinator</c>): the
/// local diagnostics request never reports a false success, nor touches any resource.
/// </summary>
internal sealed class NotComposedEdgeRuntimeDiagnosticsCollector : IEdgeRuntimeDiagnosticsCollector
{
    /// <inheritdoc />
    public Task<EdgeRuntimeDiagnosticsCollectOutcome> CollectAsync(
        CancellationToken cancellationToken)
        => Task.FromResult(EdgeRuntimeDiagnosticsCollectOutcome.NotComposed());
}
