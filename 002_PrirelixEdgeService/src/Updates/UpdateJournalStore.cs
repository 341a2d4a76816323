namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Update journal の状態を表す。
/// </summary>
/// <remarks>
/// 関連要件: NFR-016, NFR-022
/// 関連設計: Updates/UpdateJournalStore.cs
/// </remarks>
internal enum UpdateOperationState
{
    /// <summary>
    /// preflight validation 中を表す。
    /// </summary>
    Preflight = 0,

    /// <summary>
    /// supervised module を停止中であることを表す。
    /// </summary>
    Stopping = 1,

    /// <summary>
    /// safe backup 取得中であることを表す。
    /// </summary>
    BackingUp = 2,

    /// <summary>
    /// migration 実行中であることを表す。
    /// </summary>
    Migrating = 3,

    /// <summary>
    /// activation の切り替え中であることを表す。
    /// </summary>
    Activating = 4,

    /// <summary>
    /// supervised module の起動中であることを表す。
    /// </summary>
    Starting = 5,

    /// <summary>
    /// readiness の確認中であることを表す。
    /// </summary>
    VerifyingReadiness = 6,

    /// <summary>
    /// commit の記録中であることを表す。
    /// </summary>
    Committing = 7,

    /// <summary>
    /// activation 全体の終了を表す。
    /// </summary>
    Succeeded = 8,

    /// <summary>
    /// 失敗終了を表す。
    /// </summary>
    Failed = 9,

    /// <summary>
    /// rollback または recovery が必要であることを表す。
    /// </summary>
    RequiresRecovery = 10,

    /// <summary>
    /// restore 待ちであることを表す。
    /// </summary>
    RestorePending = 11,

    /// <summary>
    /// forward-only migration を試行したが、古い artifact へ安全に戻せないことを表す。
    /// </summary>
    PendingForwardOnly = 12,

    /// <summary>
    /// 補償処理が開始前または開始中であることを表す。
    /// </summary>
    CompensationPending = 13,

    /// <summary>
    /// 補償処理中であることを表す。
    /// </summary>
    Compensating = 14,

    /// <summary>
    /// 切り戻し待ちであることを表す。
    /// </summary>
    RollbackPending = 15,

    /// <summary>
    /// backup と前方進行が両方発生したが、旧バイナリへ戻せないことを表す。
    /// </summary>
    PendingForwardOnlyWithBackup = 16,

    /// <summary>
    /// 切り戻しが完了したことを表す。
    /// </summary>
    RolledBack = 17,
}

/// <summary>
/// Journal load の結果を表す。
/// </summary>
/// <remarks>
/// 関連要件: NFR-016
/// 関連設計: Updates/UpdateJournalStore.cs
/// </remarks>
internal enum UpdateJournalLoadOutcome
{
    /// <summary>
    /// Journal が存在しないことを表す。
    /// </summary>
    NotFound = 0,

    /// <summary>
    /// Snapshot を読み込めたことを表す。
    /// </summary>
    Loaded = 1,

    /// <summary>
    /// Journal が破損している可能性を表す。
    /// </summary>
    Corrupt = 2,
}

/// <summary>
/// Update journal の 1 行を表す。
/// </summary>
/// <remarks>
/// 関連要件: NFR-016
/// 関連設計: Updates/UpdateJournalStore.cs
/// </remarks>
internal sealed record UpdateJournalEntry(int Sequence, UpdateOperationState State, DateTimeOffset RecordedAt);

/// <summary>
/// Update journal の最終状態を表す。
/// </summary>
/// <remarks>
/// 関連要件: NFR-016
/// 関連設計: Updates/UpdateJournalStore.cs
/// </remarks>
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
/// <remarks>
/// 関連要件: NFR-016
/// 関連設計: Updates/UpdateJournalStore.cs
/// </remarks>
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
