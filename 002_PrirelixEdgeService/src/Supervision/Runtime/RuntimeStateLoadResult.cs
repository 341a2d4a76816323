/*
 * Reports what reading the state file produced: the shared NotFound and Corrupt instances carry no
 * snapshot, and only Loaded pairs its outcome with a parsed snapshot.
 */
namespace Prirelix.Edge.Service.Supervision.Runtime;

/// <summary>
/// Distinguishes absent, valid, and invalid runtime snapshots.
/// </summary>
internal sealed record RuntimeStateLoadResult(
    RuntimeStateLoadOutcome Outcome,
    RuntimeStateSnapshot? Snapshot)
{
    internal static readonly RuntimeStateLoadResult NotFound =
        new(RuntimeStateLoadOutcome.NotFound, null);

    internal static readonly RuntimeStateLoadResult Corrupt =
        new(RuntimeStateLoadOutcome.Corrupt, null);

    internal static RuntimeStateLoadResult Loaded(
        RuntimeStateSnapshot snapshot) =>
        new(RuntimeStateLoadOutcome.Loaded, snapshot);
}
