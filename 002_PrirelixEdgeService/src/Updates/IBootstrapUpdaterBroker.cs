namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Hands an update operation over to the bootstrap updater.
/// </summary>
internal interface IBootstrapUpdaterBroker
{
    /// <summary>
    /// Runs the bootstrap updater for the operation identified by <paramref name="operationId"/>.
    /// </summary>
    void Run(string operationId);
}
