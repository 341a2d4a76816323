/*
 * Deletes stored releases that are neither the active nor the previous selection, reading both
 * selections from activation state before it touches the store. Collect loads the active state
 * first, and when none exists it returns the deferred result without reading the previous state or
 * listing releases. Both load results pass through RequireReadableState, which turns unreadable
 * state into typed exceptions, so the collector stops before any deletion when either selection
 * cannot be read. Store failures during deletion are wrapped in the same exception type with a
 * DeleteFailure reason.
 */
using Prirelix.Edge.Contracts.Releases;

namespace Prirelix.Edge.Service.Releases;

// Immutable result of a conservative garbage-collection attempt.
internal sealed record ReleaseGarbageCollectionResult(
    ReleaseGarbageCollectionOutcome Outcome,
    IReadOnlyList<string> DeletedReleaseIds)
{
    // No verified active selection exists yet; keep every durable release.
    internal static ReleaseGarbageCollectionResult DeferredWithoutActiveRelease { get; } =
        new(ReleaseGarbageCollectionOutcome.DeferredWithoutActiveRelease, Array.Empty<string>());
}

// Typed failure without local paths, reader text, manifest content, or state text.
internal sealed class ReleaseGarbageCollectionException : Exception
{
    public ReleaseGarbageCollectionException(
        ReleaseGarbageCollectionFailureReason reason,
        Exception? inner = null)
        : base("edge.release.garbageCollectionFailure", inner)
    {
        Reason = reason;
    }

    internal ReleaseGarbageCollectionFailureReason Reason { get; }
}

// Deletes only unprotected releases after loading validated state.
internal sealed class ReleaseGarbageCollector
{
    private readonly IReleaseGarbageCollectionStore releaseStore;
    private readonly IReleaseActivationStateReader releaseStateReader;

    /// <summary>
    /// Each concrete store is null-checked before the cast, so a null argument raises
    /// ArgumentNullException carrying that parameter's name instead of reaching the interface
    /// constructor.
    /// </summary>
    internal ReleaseGarbageCollector(
        ReleaseStore releaseStore,
        ReleaseStateStore releaseStateStore)
        : this(
            (IReleaseGarbageCollectionStore)(releaseStore ?? throw new ArgumentNullException(nameof(releaseStore))),
            (IReleaseActivationStateReader)(releaseStateStore ?? throw new ArgumentNullException(nameof(releaseStateStore))))
    {
    }

    internal ReleaseGarbageCollector(
        IReleaseGarbageCollectionStore releaseStore,
        IReleaseActivationStateReader releaseStateReader)
    {
        this.releaseStore = releaseStore ?? throw new ArgumentNullException(nameof(releaseStore));
        this.releaseStateReader = releaseStateReader ??
            throw new ArgumentNullException(nameof(releaseStateReader));
    }

    internal ReleaseGarbageCollectionResult Collect()
    {
        // Active is the only indispensable selection. Corrupt or unreadable state
        // fails closed; its absence means this machine has not adopted one yet.
        var active = RequireReadableState(
            releaseStateReader.LoadActive(),
            isActive: true);
        if (active is null)
        {
            return ReleaseGarbageCollectionResult.DeferredWithoutActiveRelease;
        }

        // The previous selection is optional, but a corrupt or unreadable previous state still
        // throws, so nothing is deleted while it is unknown.
        var previous = RequireReadableState(
            releaseStateReader.LoadPrevious(),
            isActive: false);
        // Ordinal comparison treats IDs that differ only in case as different releases. Example:
        // the store lists A, B and C, the active selection is B and the previous is A, so only C
        // is deleted.
        var protectedIds = new HashSet<string>(StringComparer.Ordinal) { active.ReleaseId };
        if (previous is not null)
        {
            protectedIds.Add(previous.ReleaseId);
        }

        var deleted = new List<string>();
        foreach (var releaseId in releaseStore.ListReleaseIds())
        {
            if (protectedIds.Contains(releaseId))
            {
                continue;
            }

            // If a deletion fails, releases removed earlier in the loop stay deleted and the
            // exception replaces the result, so the caller does not learn which ones were removed.
            // Only ReleaseStoreException is wrapped; other exceptions propagate unchanged.
            try
            {
                releaseStore.DeleteRelease(releaseId);
            }
            catch (ReleaseStoreException exception)
            {
                throw new ReleaseGarbageCollectionException(
                    ReleaseGarbageCollectionFailureReason.DeleteFailure, exception);
            }

            deleted.Add(releaseId);
        }

        // The outcome is Collected with an empty list when every stored release is protected.
        return new ReleaseGarbageCollectionResult(
            ReleaseGarbageCollectionOutcome.Collected,
            deleted);
    }

    /// <summary>
    /// Loaded with no state, Corrupt and any unknown outcome all throw; only NotFound yields null.
    /// isActive selects which failure reason names the selection.
    /// </summary>
    private static ReleaseActivationState? RequireReadableState(
        ReleaseActivationStateLoadResult result,
        bool isActive)
    {
        // The default arm covers outcome values outside the three named ones, so they fail closed
        // like Corrupt.
        return result.Outcome switch
        {
            ReleaseActivationStateLoadOutcome.Loaded =>
                result.State ?? throw new ReleaseGarbageCollectionException(
                    isActive
                        ? ReleaseGarbageCollectionFailureReason.ActiveStateCorrupt
                        : ReleaseGarbageCollectionFailureReason.PreviousStateCorrupt),
            ReleaseActivationStateLoadOutcome.NotFound =>
                null,
            ReleaseActivationStateLoadOutcome.Corrupt =>
                throw new ReleaseGarbageCollectionException(
                    isActive
                        ? ReleaseGarbageCollectionFailureReason.ActiveStateCorrupt
                        : ReleaseGarbageCollectionFailureReason.PreviousStateCorrupt),
            _ => throw new ReleaseGarbageCollectionException(
                    isActive
                        ? ReleaseGarbageCollectionFailureReason.ActiveStateCorrupt
                        : ReleaseGarbageCollectionFailureReason.PreviousStateCorrupt),
        };
    }
}
