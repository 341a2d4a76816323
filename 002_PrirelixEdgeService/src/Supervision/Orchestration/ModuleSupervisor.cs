/*
 * Starts, stops and restarts a registry's modules as child processes and tracks each module's
 * runtime state. A start pass runs modules in dependency order and retries each launch, with
 * backoff from the restart policy evaluator, until the startup gate reports the process ready.
 * Modules whose dependencies did not start are skipped. A ready process is recorded both in
 * trackedProcesses and in the health monitor. When the monitor loop reports an exit, the module
 * moves to RestartBackoff and the exit goes to the restart scheduler, which calls back into
 * RestartModule, or into HandleCrashStormExceeded on a crash storm. restartsInFlight keeps a
 * manual and a scheduled restart of the same module from overlapping.
 */
using System.Linq;
using Prirelix.Edge.Contracts.Releases;
using Prirelix.Edge.Service.Supervision.CrashEvidence;
using Prirelix.Edge.Service.Supervision.Health;
using Prirelix.Edge.Service.Supervision.ProcessLaunch;
using Prirelix.Edge.Service.Supervision.Restart;
using Prirelix.Edge.Service.Supervision.Runtime;

namespace Prirelix.Edge.Service.Supervision.Orchestration;

internal sealed class ModuleSupervisor : IAsyncDisposable
{
    private readonly ModuleRegistry registry;
    private readonly IModuleActivationPipeline activationPipeline;
    private readonly TimeProvider timeProvider;
    private readonly ModuleRestartPolicyEvaluator evaluator;
    private readonly ModuleHealthMonitor healthMonitor = new();
    private readonly ModuleRestartScheduler restartScheduler;
    private readonly ModuleHealthMonitorLoop healthLoop;
    private readonly ModuleRuntimeStateTracker stateTracker;
    private readonly RuntimeStateStore? stateStore;
    private readonly ModuleCrashEvidenceRecorder? crashEvidenceRecorder;
    private readonly IModuleLaunchFailureReporter? launchFailureReporter;
    private readonly IModuleStartupHealthGate startupHealthGate;
    /// <summary>
    /// Only a gate created in the constructor is disposed in DisposeAsync; a gate passed in by the
    /// caller is left for the caller to dispose.
    /// </summary>
    private readonly bool ownsStartupHealthGate;
    private readonly object trackedProcessesGate = new();
    private readonly Dictionary<string, ManagedModuleProcess> trackedProcesses = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the ids being restarted, either by request or by the scheduler. It is guarded by
    /// trackedProcessesGate.
    /// </summary>
    private readonly HashSet<string> restartsInFlight = new(StringComparer.Ordinal);
    private int disposed;

    internal ModuleSupervisor(
        ModuleRegistry registry,
        IModuleActivationPipeline activationPipeline,
        TimeSpan healthPollInterval,
        TimeProvider? timeProvider = null,
        ModuleRestartPolicyEvaluator? evaluator = null,
        RuntimeStateStore? stateStore = null,
        ModuleCrashEvidenceRecorder? crashEvidenceRecorder = null,
        IModuleLaunchFailureReporter? launchFailureReporter = null,
        IModuleStartupHealthGate? startupHealthGate = null)
    {
        this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
        this.activationPipeline =
            activationPipeline ?? throw new ArgumentNullException(nameof(activationPipeline));
        this.timeProvider = timeProvider ?? TimeProvider.System;
        this.evaluator = evaluator ?? new ModuleRestartPolicyEvaluator(this.timeProvider);
        this.stateStore = stateStore;
        this.crashEvidenceRecorder = crashEvidenceRecorder;
        this.launchFailureReporter = launchFailureReporter;
        this.startupHealthGate = startupHealthGate ?? new ModuleStartupHealthGate(this.timeProvider);
        ownsStartupHealthGate = startupHealthGate is null;
        // The state tracker is seeded with the ids present in the registry at construction time.
        stateTracker = new ModuleRuntimeStateTracker(this.registry.Modules.Select(module => module.Id));
        restartScheduler = new ModuleRestartScheduler(
            this.registry,
            RestartModule,
            HandleCrashStormExceeded,
            this.timeProvider,
            this.evaluator,
            this.crashEvidenceRecorder is null ? null : RecordCrashEvidence);
        // The loop starts polling as soon as it is constructed, and its handler uses stateTracker
        // and restartScheduler, so it is created after both.
        healthLoop = new ModuleHealthMonitorLoop(
            healthMonitor,
            healthPollInterval,
            HandleRuntimeHealthTransition);
    }

    internal ModuleRuntimeState CurrentState(string moduleId) =>
        stateTracker.CurrentState(moduleId);

    internal IReadOnlyDictionary<string, ModuleRuntimeState> CurrentStates() =>
        stateTracker.Snapshot();

    internal ModuleRegistry Registry() => registry;

    internal event Action<string>? ModuleFailed;

    internal async Task<ModuleSupervisorStartResult> StartAllAsync(CancellationToken cancellationToken)
    {
        RuntimeStateLoadResult? loadResult = stateStore?.Load();
        // Recovery is reported only when a snapshot loaded and was marked not clean. Missing or
        // unreadable state counts as a clean start.
        bool recoveredFromUncleanShutdown = loadResult?.Outcome == RuntimeStateLoadOutcome.Loaded &&
            loadResult.Snapshot is RuntimeStateSnapshot { CleanShutdown: false };

        IReadOnlyList<WindowsModuleV1> order = ModuleStartupOrder.ComputeStartupOrder(registry);
        List<ModuleStartupOutcome> outcomes = new(order.Count);
        HashSet<string> unmet = new(StringComparer.Ordinal);

        foreach (WindowsModuleV1 module in order)
        {
            // A module with any unmet dependency is skipped and marked unmet itself, so skipping
            // cascades. For example, if A fails and B depends on A, B is skipped; then C, which
            // depends on B, is skipped as well.
            if (module.Dependencies.Any(unmet.Contains))
            {
                outcomes.Add(ModuleStartupOutcome.Skipped(module.Id, module.Required));
                unmet.Add(module.Id);
                continue;
            }

            ModuleStartupOutcome outcome = await
                StartModuleWithRetryAsync(
                    module,
                    cancellationToken).ConfigureAwait(false);
            outcomes.Add(outcome);

            if (outcome.Kind != ModuleStartupOutcomeKind.Started)
            {
                unmet.Add(module.Id);
            }
        }

        // The state is saved as not clean, so a crash before StopAllAsync is seen as unclean at
        // the next start.
        PersistState(false);

        return new ModuleSupervisorStartResult(outcomes, recoveredFromUncleanShutdown);
    }

    internal Task StopAllAsync(CancellationToken cancellationToken)
    {
        foreach (WindowsModuleV1 module in ModuleStartupOrder.ComputeShutdownOrder(registry))
        {
            // Cancellation is checked between modules. A cancelled stop leaves later modules
            // running and does not save state.
            cancellationToken.ThrowIfCancellationRequested();
            StopTrackedModule(module.Id, module.Shutdown.TimeoutSeconds);
        }

        PersistState(true);
        // All stopping is synchronous, so the returned Task is already complete.
        return Task.CompletedTask;
    }

    internal async Task<ModuleSupervisorStartResult> RestartAllAsync(CancellationToken cancellationToken)
    {
        await StopAllAsync(cancellationToken).ConfigureAwait(false);
        return await StartAllAsync(cancellationToken).ConfigureAwait(false);
    }

    internal async Task<ModuleRestartRequestOutcome> RequestModuleRestartAsync(
        string moduleId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleId);

        if (!registry.TryGet(moduleId, out WindowsModuleV1 module))
        {
            return ModuleRestartRequestOutcome.NotFound(moduleId);
        }

        lock (trackedProcessesGate)
        {
            // A second request for the same module returns Conflict instead of waiting. It also
            // makes a scheduled RestartModule for that id return early.
            if (!restartsInFlight.Add(moduleId))
            {
                return ModuleRestartRequestOutcome.Conflict(moduleId);
            }
        }

        try
        {
            // A module that is not currently tracked is simply started.
            StopTrackedModule(module.Id, module.Shutdown.TimeoutSeconds);
            ModuleStartupOutcome outcome = await StartModuleWithRetryAsync(module, cancellationToken)
                .ConfigureAwait(false);
            return outcome.Kind == ModuleStartupOutcomeKind.Started
                ? ModuleRestartRequestOutcome.Restarted(moduleId)
                : ModuleRestartRequestOutcome.Failed(moduleId);
        }
        finally
        {
            lock (trackedProcessesGate)
            {
                restartsInFlight.Remove(moduleId);
            }
        }
    }

    private void StopTrackedModule(string moduleId, int shutdownTimeoutSeconds)
    {
        ManagedModuleProcess? process;
        lock (trackedProcessesGate)
        {
            // Removing the entry under the lock first means only one caller goes on to stop a
            // given process.
            if (!trackedProcesses.Remove(moduleId, out process))
            {
                return;
            }
        }

        // Untracking and cancelling the scheduler before shutdown keeps later polls from treating
        // the deliberate exit as a crash.
        healthMonitor.Untrack(moduleId);
        restartScheduler.Cancel(moduleId);
        _ = stateTracker.TryTransition(moduleId, ModuleRuntimeState.Stopping);

        try
        {
            process.RequestBoundedShutdown(TimeSpan.FromSeconds(shutdownTimeoutSeconds));
        }
        finally
        {
            // The process is disposed and marked Stopped even if the bounded shutdown throws; the
            // exception still propagates.
            process.Dispose();
            _ = stateTracker.TryTransition(moduleId, ModuleRuntimeState.Stopped);
        }
    }

    private async Task<ModuleStartupOutcome> StartModuleWithRetryAsync(
        WindowsModuleV1 module,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _ = stateTracker.TryTransition(module.Id, ModuleRuntimeState.Starting);

            ManagedModuleProcess? process = null;
            try
            {
                process = activationPipeline.Activate(module.Id);
            }
            catch (ModuleProcessLaunchException exception)
            {
                ReportLaunchFailure(module.Id, exception);
                _ = stateTracker.TryTransition(module.Id, ModuleRuntimeState.RestartBackoff);
                // Each failed launch is evaluated by the restart policy. A crash-storm decision
                // ends the retries and marks the module Failed.
                if (!TryGetRetryBackoff(module, out TimeSpan backoff, out _))
                {
                    _ = stateTracker.TryTransition(module.Id, ModuleRuntimeState.Failed);
                    return ModuleStartupOutcome.Failed(module.Id, module.Required);
                }

                // If cancellation fires during the backoff, OperationCanceledException propagates
                // to the caller.
                await DelayAsync(backoff, cancellationToken).ConfigureAwait(false);
                continue;
            }

            bool ready;
            try
            {
                ready = await startupHealthGate.WaitUntilReadyAsync(
                    module,
                    process,
                    cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // A cancelled or failed wait leaves the process untracked, so it is released here
                // and its kill-on-close job ends it.
                process.Dispose();
                throw;
            }

            if (ready)
            {
                Track(module.Id, process);
                _ = stateTracker.TryTransition(module.Id, ModuleRuntimeState.Healthy);
                return ModuleStartupOutcome.Started(module.Id, module.Required);
            }

            // The exit code is read before disposal so it can go into the startup evidence.
            ModuleProcessHealthSnapshot snapshot = process.PollHealth();
            process.Dispose();
            _ = stateTracker.TryTransition(module.Id, ModuleRuntimeState.RestartBackoff);

            bool hasBackoff = TryGetRetryBackoff(
                module,
                out TimeSpan backoffAfterFailure,
                out ModuleRestartDecision decision);
            // Evidence is recorded even when no retry follows, using the same decision that ended
            // the retries.
            RecordStartupExitEvidence(module.Id, snapshot.ExitCode, decision);
            if (!hasBackoff)
            {
                _ = stateTracker.TryTransition(module.Id, ModuleRuntimeState.Failed);
                return ModuleStartupOutcome.Failed(module.Id, module.Required);
            }

            await DelayAsync(backoffAfterFailure, cancellationToken).ConfigureAwait(false);
        }
    }

    private void HandleRuntimeHealthTransition(ModuleHealthTransition transition)
    {
        // Only Exited changes the state here; every transition, whatever its status, is still
        // passed to the scheduler.
        if (transition.Status == ModuleHealthStatus.Exited)
        {
            _ = stateTracker.TryTransition(transition.ModuleId, ModuleRuntimeState.RestartBackoff);
        }

        restartScheduler.HandleTransition(transition);
    }

    /// <summary>
    /// Invoked by the restart scheduler. It blocks its calling thread on the startup gate, with no
    /// cancellation, until the gate decides.
    /// </summary>
    private void RestartModule(string moduleId, int attemptNumber)
    {
        lock (trackedProcessesGate)
        {
            if (!restartsInFlight.Add(moduleId))
            {
                // When a restart of this id is already running, the scheduled attempt is dropped
                // without queuing another one.
                return;
            }
        }

        try
        {
            // The old process is removed and disposed before relaunching.
            RemoveTrackedAndDispose(moduleId);

            if (!registry.TryGet(moduleId, out WindowsModuleV1 module))
            {
                return;
            }

            _ = stateTracker.TryTransition(moduleId, ModuleRuntimeState.Starting);

            ManagedModuleProcess process;
            try
            {
                process = activationPipeline.Activate(moduleId);
            }
            catch (ModuleProcessLaunchException exception)
            {
                ReportLaunchFailure(moduleId, exception);
                _ = stateTracker.TryTransition(moduleId, ModuleRuntimeState.RestartBackoff);
                // A failed launch is fed back as an Exited transition with no exit code, so the
                // scheduler decides between another attempt and a crash storm.
                restartScheduler.HandleTransition(
                    new ModuleHealthTransition(
                        moduleId,
                        ModuleHealthStatus.Exited,
                        ExitCode: null)
                );
                return;
            }

            bool ready = startupHealthGate.WaitUntilReadyAsync(
                module,
                process,
                CancellationToken.None).GetAwaiter().GetResult();
            if (!ready)
            {
                ModuleProcessHealthSnapshot restartSnapshot = process.PollHealth();
                // The exit code is captured before disposal and sent with the Exited transition.
                process.Dispose();
                _ = stateTracker.TryTransition(moduleId, ModuleRuntimeState.RestartBackoff);
                restartScheduler.HandleTransition(
                    new ModuleHealthTransition(
                        moduleId,
                        ModuleHealthStatus.Exited,
                        restartSnapshot.ExitCode)
                );
                return;
            }

            Track(moduleId, process);
            _ = stateTracker.TryTransition(moduleId, ModuleRuntimeState.Healthy);
        }
        finally
        {
            lock (trackedProcessesGate)
            {
                restartsInFlight.Remove(moduleId);
            }
        }
    }

    private void HandleCrashStormExceeded(string moduleId)
    {
        // After a crash storm the module stays Failed, with no process tracked, until something
        // starts it again.
        RemoveTrackedAndDispose(moduleId);
        _ = stateTracker.TryTransition(moduleId, ModuleRuntimeState.Failed);
        ModuleFailed?.Invoke(moduleId);
    }

    private void ReportLaunchFailure(
        string moduleId,
        ModuleProcessLaunchException exception)
    {
        if (launchFailureReporter is null)
        {
            return;
        }

        try
        {
            // Only the exception's SafeCategory reaches the reporter, and non-fatal reporter
            // failures are ignored.
            launchFailureReporter.Report(moduleId, exception.SafeCategory);
        }
        catch (Exception sinkException) when (!IsFatal(sinkException))
        {
        }
    }

    private bool TryGetRetryBackoff(
        WindowsModuleV1 module,
        out TimeSpan backoff,
        out ModuleRestartDecision decision)
    {
        decision = evaluator.Evaluate(module.Id, module.Restart);
        // Any decision other than CrashStormExceeded allows a retry after decision.Backoff.
        if (decision.Kind == ModuleRestartDecisionKind.CrashStormExceeded)
        {
            backoff = TimeSpan.Zero;
            return false;
        }

        backoff = decision.Backoff;
        return true;
    }

    private void RecordStartupExitEvidence(
        string moduleId,
        uint? exitCode,
        ModuleRestartDecision decision)
    {
        if (crashEvidenceRecorder is null)
        {
            return;
        }

        try
        {
            ModuleCrashEvidenceEntry entry = ModuleCrashEvidenceEntry.Capture(
                timeProvider.GetUtcNow(),
                moduleId,
                exitCode,
                decision,
                ModuleCrashEvidencePhase.StartupStabilization);
            // Store failures are swallowed so that losing evidence does not interrupt startup.
            crashEvidenceRecorder.Record(entry);
        }
        catch (ModuleCrashEvidenceStoreException)
        {
        }
    }

    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException
            or StackOverflowException
            or AccessViolationException;

    private void Track(string moduleId, ManagedModuleProcess process)
    {
        lock (trackedProcessesGate)
        {
            // The map entry is overwritten, but healthMonitor.Track throws if the monitor still
            // tracks this id.
            trackedProcesses[moduleId] = process;
        }

        healthMonitor.Track(moduleId, process);
    }

    private void RemoveTrackedAndDispose(string moduleId)
    {
        ManagedModuleProcess? process;

        lock (trackedProcessesGate)
        {
            trackedProcesses.Remove(
                moduleId,
                out process);
        }

        healthMonitor.Untrack(moduleId);
        // The process is null when the id was not tracked; Untrack still runs to clear any monitor
        // entry.
        process?.Dispose();
    }

    private void PersistState(bool cleanShutdown)
    {
        if (stateStore is null)
        {
            return;
        }

        try
        {
            RuntimeStateSnapshot snapshot = RuntimeStateSnapshot.Capture(
                stateTracker.Snapshot(),
                cleanShutdown,
                timeProvider.GetUtcNow());
            // A failed save is ignored; the supervisor continues with only its in-memory state.
            stateStore.Save(snapshot);
        }
        catch (RuntimeStateStoreException)
        {
        }
    }

    private void RecordCrashEvidence(
        ModuleHealthTransition transition,
        ModuleRestartDecision decision)
    {
        ModuleCrashEvidenceEntry entry = ModuleCrashEvidenceEntry.Capture(
            timeProvider.GetUtcNow(),
            transition.ModuleId,
            transition.ExitCode,
            decision,
            ModuleCrashEvidencePhase.Runtime);
        crashEvidenceRecorder!.Record(entry);
    }

    /// <summary>
    /// A zero or negative delay completes at once. Passing timeProvider lets a substitute clock
    /// drive the wait.
    /// </summary>
    private Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) =>
        delay <= TimeSpan.Zero
            ? Task.CompletedTask
            : Task.Delay(delay, timeProvider, cancellationToken);

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        // The poll loop and the scheduler are stopped before the remaining processes are disposed.
        await healthLoop.DisposeAsync().ConfigureAwait(false);
        await restartScheduler.DisposeAsync().ConfigureAwait(false);

        List<ManagedModuleProcess> remaining;
        lock (trackedProcessesGate)
        {
            remaining = trackedProcesses.Values.ToList();
            trackedProcesses.Clear();
        }

        foreach (ManagedModuleProcess process in remaining)
        {
            // Remaining processes are disposed directly, without a bounded shutdown, and their
            // state is neither updated nor persisted.
            process.Dispose();
        }

        if (ownsStartupHealthGate && startupHealthGate is IDisposable disposableGate)
        {
            disposableGate.Dispose();
        }
    }
}
