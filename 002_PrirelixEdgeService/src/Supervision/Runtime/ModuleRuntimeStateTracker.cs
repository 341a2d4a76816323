/*
 * Keeps one lifecycle state per module id, each starting at Stopped, and changes a state only
 * along an edge listed in ModuleRuntimeStateTransitions. Every read and write takes the same lock,
 * so a check and the write after it happen together, and a snapshot never mixes old and new
 * values. Transition throws ModuleRuntimeStateException on a disallowed move, while TryTransition
 * returns false and leaves the state as it was. An id not passed to the constructor makes each
 * lookup throw KeyNotFoundException.
 */
namespace Prirelix.Edge.Service.Supervision.Runtime;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Carries both ends of the rejected move so a caller can tell which pair failed; the message
/// itself is a fixed key.
/// </summary>
internal sealed class ModuleRuntimeStateException : Exception
{
    public ModuleRuntimeStateException(ModuleRuntimeState from, ModuleRuntimeState to)
        : base("edge.runtime.invalidStateTransition")
    {
        From = from;
        To = to;
    }

    internal ModuleRuntimeState From { get; }
    internal ModuleRuntimeState To { get; }
}

internal sealed class ModuleRuntimeStateTracker
{
    private readonly Dictionary<string, ModuleRuntimeState> statesByModule;
    private readonly object gate = new();

    internal ModuleRuntimeStateTracker(IEnumerable<string> moduleIds)
    {
        ArgumentNullException.ThrowIfNull(moduleIds);
        // Duplicate ids make ToDictionary throw. No listed edge leads to NotInstalled, Degraded or
        // Updating, so a tracked module never reaches those states.
        statesByModule = moduleIds.ToDictionary(
            moduleId => moduleId,
            static _ => ModuleRuntimeState.Stopped,
            StringComparer.Ordinal);
    }

    internal ModuleRuntimeState CurrentState(string moduleId)
    {
        lock (gate)
        {
            return statesByModule[moduleId];
        }
    }

    internal void Transition(string moduleId, ModuleRuntimeState to)
    {
        lock (gate)
        {
            var from = statesByModule[moduleId];
            statesByModule[moduleId] = ModuleRuntimeStateTransitions.RequireValid(from, to);
        }
    }

    internal bool TryTransition(string moduleId, ModuleRuntimeState to)
    {
        lock (gate)
        {
            if (!ModuleRuntimeStateTransitions.IsValid(statesByModule[moduleId], to))
            {
                return false;
            }

            statesByModule[moduleId] = to;
            return true;
        }
    }

    internal IReadOnlyDictionary<string, ModuleRuntimeState> Snapshot()
    {
        lock (gate)
        {
            return new Dictionary<string, ModuleRuntimeState>(statesByModule, StringComparer.Ordinal);
        }
    }
}

internal static class ModuleRuntimeStateTransitions
{
    /// <summary>
    /// Example: Healthy to Stopped is not listed, so a running module must pass through Stopping
    /// first, and Failed can only move back to Starting.
    /// </summary>
    private static readonly HashSet<(ModuleRuntimeState From, ModuleRuntimeState To)> AllowedEdges = new()
    {
        (ModuleRuntimeState.Stopped, ModuleRuntimeState.Starting),
        (ModuleRuntimeState.Starting, ModuleRuntimeState.Healthy),
        (ModuleRuntimeState.Starting, ModuleRuntimeState.RestartBackoff),
        (ModuleRuntimeState.Healthy, ModuleRuntimeState.RestartBackoff),
        (ModuleRuntimeState.RestartBackoff, ModuleRuntimeState.Starting),
        (ModuleRuntimeState.RestartBackoff, ModuleRuntimeState.Failed),
        (ModuleRuntimeState.Healthy, ModuleRuntimeState.Stopping),
        (ModuleRuntimeState.Stopping, ModuleRuntimeState.Stopped),
        (ModuleRuntimeState.Failed, ModuleRuntimeState.Starting),
    };

    internal static bool IsValid(ModuleRuntimeState from, ModuleRuntimeState to) =>
        AllowedEdges.Contains((from, to));

    internal static ModuleRuntimeState RequireValid(ModuleRuntimeState from, ModuleRuntimeState to)
    {
        if (!IsValid(from, to))
        {
            throw new ModuleRuntimeStateException(from, to);
        }

        return to;
    }
}
