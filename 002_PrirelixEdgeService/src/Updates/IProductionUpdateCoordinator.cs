namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Coordinator contract for the stop → switch → start update path.
/// </summary>
internal interface IProductionUpdateCoordinator
{
    /// <summary>
    /// Applies a staged release described by <paramref name="request"/>.
    /// </summary>
    Task<ProductionUpdateResult> ApplyStagedAsync(ApplyStagedReleaseRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Recovers an interrupted update operation at service startup.
    /// </summary>
    Task<ProductionUpdateResult> RecoverStartupAsync(CancellationToken cancellationToken);
}
