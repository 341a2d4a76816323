/*
 * Holds a module set that has been serialized and read back through ReleaseContractJson, and finds
 * modules by Id with ordinal, case-sensitive matching. Create is the only way to build one. The
 * private constructor keeps list order in Modules and builds a frozen dictionary for TryGet.
 */
namespace Prirelix.Edge.Service.Supervision;

using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using Prirelix.Edge.Contracts.Releases;

internal sealed class ModuleRegistry
{
    private readonly FrozenDictionary<string, WindowsModuleV1> modulesById;

    private ModuleRegistry(WindowsModuleSetV1 moduleSet)
    {
        SchemaVersion = moduleSet.SchemaVersion;
        Modules = moduleSet.Modules;
        modulesById = moduleSet.Modules.ToFrozenDictionary(module => module.Id, StringComparer.Ordinal);
    }

    internal int SchemaVersion { get; }

    internal IReadOnlyList<WindowsModuleV1> Modules { get; }

    internal int Count => modulesById.Count;

    internal static ModuleRegistry Create(WindowsModuleSetV1 moduleSet)
    {
        ArgumentNullException.ThrowIfNull(moduleSet);

        // The registry is built from the object read back from the canonical bytes, not from the
        // caller's moduleSet. If either call throws, no registry is created.
        var canonicalBytes = ReleaseContractJson.SerializeModuleSet(moduleSet);
        var validated = ReleaseContractJson.DeserializeModuleSet(canonicalBytes);
        return new ModuleRegistry(validated);
    }

    internal bool TryGet(string moduleId, [NotNullWhen(true)] out WindowsModuleV1? module)
    {
        ArgumentNullException.ThrowIfNull(moduleId);
        return modulesById.TryGetValue(moduleId, out module);
    }
}
