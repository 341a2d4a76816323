/*
 * Records filled from the plan JSON, which holds versions, service name, timeouts and files, each
 * file paired with its expected SHA-256 hex digest.
 */
namespace Prirelix.Edge.Updater;

internal sealed record BootstrapUpdatePlan(
    int SchemaVersion,
    string OperationId,
    string ServiceName,
    string ExpectedServiceVersion,
    string ExpectedRollbackServiceVersion,
    TimeSpan StopTimeout,
    TimeSpan ReadinessTimeout,
    IReadOnlyList<BootstrapUpdateFile> Files);

internal sealed record BootstrapUpdateFile(string RelativePath, string Sha256);
