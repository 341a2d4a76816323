namespace Prirelix.Edge.Contracts.Runtime;

/// <summary>
/// Supplies the current stateless observed state without a feature action RPC surface in Contracts V1.
/// </summary>
public interface IEdgeObservedStateProvider
{
    /// <summary>Returns the order-preserving observed state. Retired and failed modules remain included.</summary>
    EdgeObservedStateV1 GetObservedState();
}
