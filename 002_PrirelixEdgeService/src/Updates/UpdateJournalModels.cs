namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Update journal の 1 行を表す。
/// </summary>
internal sealed record UpdateJournalEntry(int Sequence, UpdateOperationState State, DateTimeOffset RecordedAt);

/// <summary>
/// Update journal の最終状態を表す。
/// </summary>
internal sealed record UpdateJournalSnapshot(string OperationId, IReadOnlyList<UpdateJournalEntry> Entries)
{
    /// <summary>
    /// 現在の journal schema version。
    /// </summary>
    internal const int CurrentSchemaVersion = 1;

    /// <summary>
    /// 最後の entry の状態を返す。
    /// </summary>
    internal UpdateOperationState CurrentState => this.Entries[^1].State;
}

/// <summary>
/// Update journal load の結果を表す。
/// </summary>
internal sealed record UpdateJournalLoadResult(UpdateJournalLoadOutcome Outcome, UpdateJournalSnapshot? Snapshot)
{
    /// <summary>
    /// Journal 未検出結果を作る。
    /// </summary>
    internal static UpdateJournalLoadResult NotFound { get; } = new UpdateJournalLoadResult(UpdateJournalLoadOutcome.NotFound, null);

    /// <summary>
    /// Corrupt の結果を作る。
    /// </summary>
    internal static UpdateJournalLoadResult Corrupt { get; } = new UpdateJournalLoadResult(UpdateJournalLoadOutcome.Corrupt, null);

    /// <summary>
    /// Loaded の結果を作る。
    /// </summary>
    internal static UpdateJournalLoadResult Loaded(UpdateJournalSnapshot snapshot)
    {
        // The snapshot is stored as given. The driver reads Snapshot with a null-forgiving
        // operator whenever Outcome is Loaded, and CurrentState indexes the last entry, so a
        // Loaded snapshot must be non-null and hold at least one entry, or that access throws.
        return new UpdateJournalLoadResult(UpdateJournalLoadOutcome.Loaded, snapshot);
    }
}
