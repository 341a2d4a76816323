/*
 * Keeps a lock-guarded map from module id to its running process and reports which processes have
 * exited since the last poll. PollOnce copies the map under the lock, polls each process outside
 * the lock, and then takes the lock again to remove the entries that exited or were disposed.
 * Because of this, Track and Untrack calls from other threads never wait behind a slow health
 * poll. Callers add a process with Track once it is running, and remove it with Untrack when they
 * stop it themselves.
 */
using Prirelix.Edge.Service.Supervision.ProcessLaunch;

namespace Prirelix.Edge.Service.Supervision.Health;

internal sealed class ModuleHealthMonitor
{
    private readonly object trackingLock = new();
    private readonly Dictionary<string, ManagedModuleProcess> tracked = new(StringComparer.Ordinal);

    internal void Track(string moduleId, ManagedModuleProcess process)
    {
        ArgumentNullException.ThrowIfNull(moduleId);
        ArgumentNullException.ThrowIfNull(process);

        lock (trackingLock)
        {
            // A duplicate id throws instead of replacing the entry, so a caller must Untrack the
            // old process before tracking a new one for the same module.
            if (!tracked.TryAdd(moduleId, process))
            {
                throw new InvalidOperationException(
                    $"Module '{moduleId}' is already tracked by the health monitor.");
            }
        }
    }

    internal bool Untrack(string moduleId)
    {
        ArgumentNullException.ThrowIfNull(moduleId);

        lock (trackingLock)
        {
            return tracked.Remove(moduleId);
        }
    }

    internal int TrackedCount
    {
        get
        {
            lock (trackingLock)
            {
                return tracked.Count;
            }
        }
    }

    internal IReadOnlyList<ModuleHealthTransition> PollOnce()
    {
        List<KeyValuePair<string, ManagedModuleProcess>> snapshot;
        lock (trackingLock)
        {
            if (tracked.Count == 0)
            {
                return Array.Empty<ModuleHealthTransition>();
            }

            // The copy lets PollHealth run without holding the lock.
            snapshot = [.. tracked];
        }

        List<ModuleHealthTransition>? transitions = null;
        List<KeyValuePair<string, ManagedModuleProcess>>? removals = null;

        foreach ((string moduleId, ManagedModuleProcess process) in snapshot)
        {
            ModuleProcessHealthSnapshot health;
            try
            {
                health = process.PollHealth();
            }
            catch (ObjectDisposedException)
            {
                (removals ??= []).Add(new(moduleId, process));
                // A process that was already disposed elsewhere is dropped without reporting any
                // transition.
                continue;
            }

            // Every state except Running and Indeterminate counts as an exit. An Indeterminate
            // process stays tracked and is polled again next time.
            bool isExitSignal = health.State is not (ModuleProcessHealthState.Running
                or ModuleProcessHealthState.Indeterminate);
            if (!isExitSignal)
            {
                continue;
            }

            (transitions ??= []).Add(
                new ModuleHealthTransition(
                    moduleId,
                    ModuleHealthStatus.Exited,
                    health.ExitCode));

            (removals ??= []).Add(new(moduleId, process));
        }

        if (removals is not null)
        {
            lock (trackingLock)
            {
                foreach (KeyValuePair<string, ManagedModuleProcess> removal in removals)
                {
                    // Only the polled entry is removed: a module untracked and tracked again
                    // during the poll keeps its new process.
                    ((ICollection<KeyValuePair<string, ManagedModuleProcess>>)tracked).Remove(removal);
                }
            }
        }

        // The result is an empty list, not null, when nothing exited.
        return transitions ?? [];
    }
}
