using Prirelix.Edge.Service.Releases;
using Prirelix.Edge.Service.Supervision.Orchestration;

namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Update activation driver を表す。
/// </summary>
internal sealed class UpdateActivationDriver
{
    private readonly UpdateJournalStore journalStore;
    private readonly UpdatePreflightCheck preflightCheck;
    private readonly PosSafeBackupExecutor backupExecutor;
    private readonly ReleaseStateStore releaseStateStore;
    private readonly IPosCoreReadinessChecker posCoreReadinessChecker;
    private readonly TimeProvider timeProvider;

    /// <summary>
    /// <see cref="UpdateActivationDriver"/> を初期化する。
    /// </summary>
    /// <param name="journalStore">状態遷移を記録する update journal。</param>
    /// <param name="preflightCheck">mutation 前の required workflow evaluator。</param>
    /// <param name="backupExecutor">backup executor。</param>
    /// <param name="releaseStateStore">active / previous current-pointer store。</param>
    /// <param name="posCoreReadinessChecker">POS core readiness checker。</param>
    /// <param name="timeProvider">テスト制御用の時刻取得元。省略時は <see cref="TimeProvider.System"/>。</param>
    /// <exception cref="ArgumentNullException">必須依存物がnull</exception>
    internal UpdateActivationDriver(
        UpdateJournalStore journalStore,
        UpdatePreflightCheck preflightCheck,
        PosSafeBackupExecutor backupExecutor,
        ReleaseStateStore releaseStateStore,
        IPosCoreReadinessChecker posCoreReadinessChecker,
        TimeProvider? timeProvider = null)
    {
        this.journalStore = journalStore ?? throw new ArgumentNullException(nameof(journalStore));
        this.preflightCheck = preflightCheck ?? throw new ArgumentNullException(nameof(preflightCheck));
        this.backupExecutor = backupExecutor ?? throw new ArgumentNullException(nameof(backupExecutor));
        this.releaseStateStore = releaseStateStore ?? throw new ArgumentNullException(nameof(releaseStateStore));
        this.posCoreReadinessChecker = posCoreReadinessChecker ?? throw new ArgumentNullException(nameof(posCoreReadinessChecker));
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Activation を実行する。
    /// </summary>
    /// <returns>
    /// Activation 結果。失敗時は識別子を含まない安定理由だけを返す。
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="request"/> がnull</exception>
    /// <exception cref="OperationCanceledException">
    /// <paramref name="cancellationToken"/> が中止された。
    /// </exception>
    /// <remarks>
    /// Journal の終端が同じ operation の preflight でない場合は何もせず失敗を返す。
    /// Preflight 失敗は mutation 前なので `active` に一切触れず、journal に `Failed` を記録する。
    /// mutation 後の stop / backup / activation switch / start / readiness /
    /// POS core readiness / commit evidence のいずれかが失敗した場合、
    /// `Succeeded` を記録せず、migration class に応じた pending 状態を journal に記録する。
    /// </remarks>
    internal async Task<UpdateActivationResult> ActivateAsync(
        UpdateActivationRequest request,
        CancellationToken cancellationToken)
    {
        // A null request throws before the journal is read, so nothing is recorded for it.
        ArgumentNullException.ThrowIfNull(request);

        // 履歴の終端が preflight でない operation は先へ進まない。
        var load = this.journalStore.Load();
        // Only a journal whose last entry is Preflight for this exact operation may proceed.
        // NotFound, Corrupt, another operation's id, or any later state all return
        // NotInPreflightState without appending, so a second call after activation has begun
        // cannot start it again.
        if (load.Outcome != UpdateJournalLoadOutcome.Loaded
            || !string.Equals(load.Snapshot!.OperationId, request.OperationId, StringComparison.Ordinal)
            || load.Snapshot.CurrentState != UpdateOperationState.Preflight)
        {
            return UpdateActivationResult.CreateFailure(UpdateActivationFailureReason.NotInPreflightState);
        }

        // Preflight runs before anything is changed, so its failure records the terminal Failed
        // state rather than a pending state and leaves active untouched.
        if (!this.preflightCheck.Evaluate(request.PreflightRequest).Passed)
        {
            this.AppendJournal(request.OperationId, UpdateOperationState.Failed);
            return UpdateActivationResult.CreateFailure(UpdateActivationFailureReason.PreflightFailed);
        }

        // Each state is appended before its step runs, so a crash mid-step leaves the journal
        // naming the step that was in progress.
        this.AppendJournal(request.OperationId, UpdateOperationState.Stopping);
        try
        {
            // From here on, modules may already be stopped. Every failure therefore goes through
            // FailPostMutation, never back to Failed.
            await request.CurrentSupervisor.StopAllAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!IsFatal(ex))
        {
            // Any non-fatal exception, including cancellation surfacing from the supervisor, is
            // mapped to StopFailed. Fatal ones propagate without a journal entry.
            return this.FailPostMutation(request, UpdateActivationFailureReason.StopFailed);
        }

        this.AppendJournal(request.OperationId, UpdateOperationState.BackingUp);
        // Backup reports failure through its result rather than by throwing, so no try block is
        // needed here.
        var backupResult = this.backupExecutor.Execute(request.BackupRequest);
        if (!backupResult.Succeeded)
        {
            return this.FailPostMutation(request, UpdateActivationFailureReason.BackupFailed);
        }

        // 現行 release を previous に記録し、target を active にする。
        this.AppendJournal(request.OperationId, UpdateOperationState.Activating);
        try
        {
            // Only ReleaseStateStoreException is caught. Other exceptions from the switch
            // propagate and leave the journal at Activating.
            this.SwitchActiveRelease(request.PreflightRequest.CurrentReleaseId, request.PreflightRequest.TargetReleaseId);
        }
        catch (ReleaseStateStoreException)
        {
            return this.FailPostMutation(request, UpdateActivationFailureReason.ActivationSwitchFailed);
        }

        this.AppendJournal(request.OperationId, UpdateOperationState.Starting);
        ModuleSupervisorStartResult startResult;
        try
        {
            // Start uses the target supervisor, while stop used the current one, matching the
            // release switch above.
            startResult = await request.TargetSupervisor.StartAllAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!IsFatal(ex))
        {
            return this.FailPostMutation(request, UpdateActivationFailureReason.StartFailed);
        }

        this.AppendJournal(request.OperationId, UpdateOperationState.VerifyingReadiness);
        // Only Failed aborts. Other readiness values continue and are returned in the success
        // result.
        if (startResult.Readiness == ModuleSupervisorReadiness.Failed)
        {
            return this.FailPostMutation(request, UpdateActivationFailureReason.RequiredModuleNotReady);
        }

        // POS core readinessは、POS core module の起動結果または
        // checker の種類に応じて評価する。
        if (((request.PosCoreModuleId is { } posCoreId)
                && startResult[posCoreId].Kind == ModuleStartupOutcomeKind.Started)
            || this.posCoreReadinessChecker is IStorageCommitReadinessChecker)
        {
            // The checker is called only when the POS core module was started, or when the
            // checker also implements IStorageCommitReadinessChecker. Otherwise the start result
            // alone stands for POS core readiness.
            var posCoreReady = await this.posCoreReadinessChecker.CheckAsync(cancellationToken).ConfigureAwait(false);
            if (!posCoreReady)
            {
                return this.FailPostMutation(request, UpdateActivationFailureReason.PosCoreNotReady);
            }
        }

        this.AppendJournal(request.OperationId, UpdateOperationState.Committing);
        try
        {
            // A null CommitEvidence is skipped and the update still commits.
            request.CommitEvidence?.Invoke();
        }
        catch (Exception ex) when (!IsFatal(ex))
        {
            return this.FailPostMutation(request, UpdateActivationFailureReason.CommitEvidenceFailed);
        }

        // Succeeded is appended only after every earlier step has passed.
        this.AppendJournal(request.OperationId, UpdateOperationState.Succeeded);
        return UpdateActivationResult.CreateSuccess(startResult.Readiness);
    }

    /// <summary>
    /// mutation 後の失敗を記録し、<paramref name="reason"/> を返す。
    /// </summary>
    /// <remarks>
    /// <c>ForwardOnly</c> の場合は <c>RepairRequired</c>、それ以外は
    /// <c>RollingBack</c> を journal に記録する。
    /// </remarks>
    private UpdateActivationResult FailPostMutation(
        UpdateActivationRequest request,
        UpdateActivationFailureReason reason)
    {
        // The pending state depends only on the migration class, not on which step failed.
        // ForwardOnly maps to RepairRequired, and every other class maps to RollingBack.
        var target = request.MigrationClass == UpdateMigrationClass.ForwardOnly
            ? UpdateOperationState.RepairRequired
            : UpdateOperationState.RollingBack;
        this.AppendJournal(request.OperationId, target);
        return UpdateActivationResult.CreateFailure(reason);
    }

    private void AppendJournal(string operationId, UpdateOperationState state)
    {
        // Journal entries carry full-precision UTC time, unlike release state, which is truncated
        // to seconds.
        this.journalStore.Append(operationId, state, this.timeProvider.GetUtcNow());
    }

    private void SwitchActiveRelease(string currentReleaseId, string targetReleaseId)
    {
        // One truncated timestamp is shared, so previous and active carry identical RecordedAt
        // values.
        var recordedAt = TruncateToSeconds(this.timeProvider.GetUtcNow());
        // Previous is saved before active. If SaveActive then throws, previous already names the
        // current release while active is unchanged.
        this.releaseStateStore.SavePrevious(new ReleaseActivationState(currentReleaseId, recordedAt));
        this.releaseStateStore.SaveActive(new ReleaseActivationState(targetReleaseId, recordedAt));
    }

    private static DateTimeOffset TruncateToSeconds(DateTimeOffset value)
    {
        // This drops sub-second ticks and forces a zero offset. For example, 12:00:05.734 becomes
        // 12:00:05. The ticks are taken as local clock ticks, so the input is expected to be UTC,
        // as GetUtcNow gives.
        return new DateTimeOffset(value.Ticks - (value.Ticks % TimeSpan.TicksPerSecond), TimeSpan.Zero);
    }

    /// <remarks>処理を継続してはならない致命的例外。</remarks>
    private static bool IsFatal(Exception exception)
    {
        // Only these three types count as fatal. Every other exception, including
        // OperationCanceledException, is treated as a step failure by the catch filters above.
        return exception is OutOfMemoryException
            or StackOverflowException
            or AccessViolationException;
    }
}

/// <summary>
/// Update activation の入力を表す。
/// </summary>
internal sealed record UpdateActivationRequest(
    string OperationId,
    UpdatePreflightRequest PreflightRequest,
    PosBackupRequest BackupRequest,
    ModuleSupervisor CurrentSupervisor,
    ModuleSupervisor TargetSupervisor,
    string? PosCoreModuleId,
    UpdateMigrationClass MigrationClass,
    Action? CommitEvidence = null);

/// <summary>
/// Activation の結果を表す。
/// </summary>
internal sealed record UpdateActivationResult(
    bool Succeeded,
    ModuleSupervisorReadiness? Readiness,
    UpdateActivationFailureReason? FailureReason)
{
    /// <summary>
    /// 成功結果を作る。
    /// </summary>
    internal static UpdateActivationResult CreateSuccess(ModuleSupervisorReadiness readiness)
    {
        // Readiness is set only on success, and FailureReason only on failure, so callers can
        // branch on Succeeded and rely on the other field being null.
        return new UpdateActivationResult(Succeeded: true, Readiness: readiness, FailureReason: null);
    }

    /// <summary>
    /// 失敗結果を作る。
    /// </summary>
    internal static UpdateActivationResult CreateFailure(UpdateActivationFailureReason reason)
    {
        return new UpdateActivationResult(Succeeded: false, Readiness: null, FailureReason: reason);
    }
}
