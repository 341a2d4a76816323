/*
 * Records which release was activated and when, plus a load result that pairs an outcome with a
 * state. The state is non-null only when built through Loaded.
 */
namespace Prirelix.Edge.Service.Releases;

internal sealed record ReleaseActivationState(string ReleaseId, DateTimeOffset ActivatedAt)
{
    internal const int CurrentSchemaVersion = 1;
}

internal sealed record ReleaseActivationStateLoadResult(
    ReleaseActivationStateLoadOutcome Outcome,
    ReleaseActivationState? State)
{
    /// <summary>
    /// NotFound and Corrupt are shared single instances carrying no state.
    /// </summary>
    internal static ReleaseActivationStateLoadResult NotFound { get; } =
        new(ReleaseActivationStateLoadOutcome.NotFound, null);

    internal static ReleaseActivationStateLoadResult Corrupt { get; } =
        new(ReleaseActivationStateLoadOutcome.Corrupt, null);

    internal static ReleaseActivationStateLoadResult Loaded(ReleaseActivationState state) =>
        new(ReleaseActivationStateLoadOutcome.Loaded, state);
}
