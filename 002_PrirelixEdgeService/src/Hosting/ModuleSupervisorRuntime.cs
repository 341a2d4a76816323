/*
 * Serializes lifecycle work on one current ModuleSupervisor and lets an update swap it.
 * lifecycleGate, a one-slot async semaphore, orders start, stop, restart, module restart, update
 * leases and disposal. stateGate is a monitor that guards current, started and disposed for short
 * synchronous sections. The supervisor is built on first access through Current. An update lease
 * keeps lifecycleGate held until it is disposed, and while held it may install an already started
 * replacement or mark the current supervisor stopped.
 */
using Prirelix.Edge.Service.Supervision.Orchestration;

namespace Prirelix.Edge.Service.Hosting;

/// <summary>
/// Owns the active module supervisor across the service host lifetime.
/// The .NET host keeps one hosted-service instance, while same-host
/// activation may replace the supervisor after health verification.
/// </summary>
internal sealed class ModuleSupervisorRuntime(
    Func<ModuleSupervisor> initialFactory) : IAsyncDisposable, IDisposable
{
    private readonly Func<ModuleSupervisor> initialFactory =
        initialFactory ?? throw new ArgumentNullException(nameof(initialFactory));
    /// <summary>
    /// A SemaphoreSlim is used because the gate is held across awaits, and an update lease keeps it
    /// held beyond any single call.
    /// </summary>
    private readonly SemaphoreSlim lifecycleGate = new(1, 1);
    private readonly object stateGate = new();
    private ModuleSupervisor? current;
    private bool started;
    private bool disposed;

    internal ModuleSupervisor Current
    {
        get
        {
            lock (stateGate)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                // Builds the first supervisor lazily. After disposal clears current, the disposed
                // check stops a new one from being created.
                return current ??= initialFactory();
            }
        }
    }

    internal async Task StartAsync(CancellationToken cancellationToken)
    {
        await lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Start is idempotent, so a second call while started returns without touching the
            // supervisor.
            if (started)
            {
                return;
            }

            await Current.StartAllAsync(cancellationToken).ConfigureAwait(false);
            // This is set only after StartAllAsync completes. If start throws, started stays false
            // and a later StartAsync tries again.
            started = true;
        }
        finally
        {
            lifecycleGate.Release();
        }
    }

    internal async Task StopAsync(CancellationToken cancellationToken)
    {
        await lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Stopping when not started is a no-op; started is cleared only after StopAllAsync
            // succeeds.
            if (!started)
            {
                return;
            }

            await Current.StopAllAsync(cancellationToken).ConfigureAwait(false);
            started = false;
        }
        finally
        {
            lifecycleGate.Release();
        }
    }

    internal async Task<ModuleSupervisorStartResult> RestartAsync(
        CancellationToken cancellationToken)
    {
        await lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var result = await Current.RestartAllAsync(cancellationToken)
                .ConfigureAwait(false);
            // A successful restart marks the runtime started whatever its earlier state, so a
            // later StopAsync will stop it.
            started = true;
            return result;
        }
        finally
        {
            lifecycleGate.Release();
        }
    }

    internal async Task<ModuleRestartRequestOutcome> RestartModuleAsync(
        string moduleId,
        CancellationToken cancellationToken)
    {
        await lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The started flag is left unchanged, and the gate keeps a single-module restart from
            // interleaving with start, stop or an update.
            return await Current
                .RequestModuleRestartAsync(moduleId, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            lifecycleGate.Release();
        }
    }

    internal async Task<ModuleSupervisorRuntimeLease> AcquireUpdateLeaseAsync(
        CancellationToken cancellationToken)
    {
        // The gate stays held and its release passes to the lease. Other lifecycle calls wait
        // until the lease is disposed.
        await lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new ModuleSupervisorRuntimeLease(this, Current);
    }

    private async ValueTask ReplaceCurrentAsync(
        ModuleSupervisor expected,
        ModuleSupervisor replacement)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(replacement);
        lock (stateGate)
        {
            // Rejects the swap if the lease's supervisor is no longer current. Reading Current
            // inside stateGate works because monitor locks are reentrant.
            if (!ReferenceEquals(Current, expected))
            {
                throw new InvalidOperationException("edge.update.supervisorChanged");
            }

            current = replacement;
            started = true;
        }

        // Startup already verified and synchronized the new current state. The
        // retired supervisor only releases its own resources.
        await expected.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Records that the lease holder stopped the supervisor itself. A later StopAsync then skips
    /// it, and StartAsync starts it again.
    /// </summary>
    private void MarkCurrentStopped(ModuleSupervisor expected)
    {
        lock (stateGate)
        {
            if (!ReferenceEquals(Current, expected))
            {
                throw new InvalidOperationException("edge.update.supervisorChanged");
            }

            started = false;
        }
    }

    private void ReleaseUpdateLease() => lifecycleGate.Release();

    public async ValueTask DisposeAsync()
    {
        lock (stateGate)
        {
            // Fast path for repeat calls. The check is repeated under the gate because another
            // disposal may finish while this one waits.
            if (disposed)
            {
                return;
            }
        }

        // Waiting for the gate lets any in-flight start, stop, restart or lease finish before
        // teardown.
        await lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            ModuleSupervisor? supervisor;
            lock (stateGate)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                // The supervisor is detached under the lock and disposed outside it, so no await
                // happens while stateGate is held.
                supervisor = current;
                current = null;
                started = false;
            }

            if (supervisor is not null)
            {
                await supervisor.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            lifecycleGate.Release();
            lifecycleGate.Dispose();
        }
    }

    /// <summary>
    /// Synchronous bridge that blocks the caller until DisposeAsync completes.
    /// </summary>
    public void Dispose() =>
        DisposeAsync().AsTask().GetAwaiter().GetResult();

    internal sealed class ModuleSupervisorRuntimeLease(
        ModuleSupervisorRuntime owner,
        ModuleSupervisor current) : IAsyncDisposable
    {
        /// <summary>
        /// Nullable so the lease releases the gate at most once and can detect use after disposal.
        /// </summary>
        private ModuleSupervisorRuntime? owner = owner;

        internal ModuleSupervisor Current { get; } = current;

        internal async ValueTask ReplaceWithStartedAsync(ModuleSupervisor replacement)
        {
            var runtime = owner ??
                throw new ObjectDisposedException(nameof(ModuleSupervisorRuntimeLease));
            await runtime.ReplaceCurrentAsync(Current, replacement).ConfigureAwait(false);
        }

        internal void MarkCurrentStopped()
        {
            var runtime = owner ??
                throw new ObjectDisposedException(nameof(ModuleSupervisorRuntimeLease));
            runtime.MarkCurrentStopped(Current);
        }

        public ValueTask DisposeAsync()
        {
            // Only the caller that swaps out the owner releases the gate. Later disposals, and the
            // replace and mark methods, then see null.
            Interlocked.Exchange(ref owner, null)?.ReleaseUpdateLease();
            return ValueTask.CompletedTask;
        }
    }
}
