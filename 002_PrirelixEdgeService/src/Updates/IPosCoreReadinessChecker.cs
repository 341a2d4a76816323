namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Proves version-level PosCore readiness after activation/start/restore. Implementations must prove application-level readiness at
/// least at version/database scope; process/task liveness is insufficient.
/// </summary>
internal interface IPosCoreReadinessChecker
{
    /// <summary>
    /// Returns true only when PosCore reports itself as fully ready.
    /// </summary>
    Task<bool> CheckAsync(CancellationToken cancellationToken);
}
