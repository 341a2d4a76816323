/*
 * Holds one persisted view of module states with its schema version, creation time and
 * clean-shutdown flag. Capture builds it from a live state map.
 */
namespace Prirelix.Edge.Service.Supervision.Runtime;

/// <summary>
/// Immutable durability boundary for the serialized manager workflow.
/// </summary>
internal sealed record RuntimeStateSnapshot(
    int SchemaVersion,
    DateTimeOffset GeneratedAt,
    bool CleanShutdown,
    IReadOnlyList<RuntimeStateModuleEntry> Modules)
{
    /// <summary>
    /// Capture stamps this version and Deserialize accepts no other.
    /// </summary>
    internal const int CurrentSchemaVersion = 1;

    internal static RuntimeStateSnapshot Capture(
        IReadOnlyDictionary<string, ModuleRuntimeState> states,
        bool cleanShutdown,
        DateTimeOffset generatedAt)
    {
        ArgumentNullException.ThrowIfNull(states);

        // Sorting ordinally by id makes identical state maps serialize byte-for-byte the same,
        // whatever order the dictionary enumerates in.
        RuntimeStateModuleEntry[] modules = states
            .Select(pair => new RuntimeStateModuleEntry(pair.Key, pair.Value))
            .OrderBy(entry => entry.ModuleId, StringComparer.Ordinal)
            .ToArray();
        return new RuntimeStateSnapshot(
            CurrentSchemaVersion,
            generatedAt,
            cleanShutdown,
            modules);
    }
}
