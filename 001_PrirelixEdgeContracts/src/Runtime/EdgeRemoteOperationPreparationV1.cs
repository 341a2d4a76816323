namespace Prirelix.Edge.Contracts.Runtime;

/// <summary>Local preflight that must succeed before an initiated idempotent remote operation is executed.</summary>
public enum EdgeRemoteOperationPreparationV1
{
    /// <summary>No operation-specific local action-plane preparation is required.</summary>
    None = 0,

    /// <summary>Prepared-release manifest verification and readiness validation succeed concurrently.</summary>
    VerifiedStagedRelease = 1,
}
