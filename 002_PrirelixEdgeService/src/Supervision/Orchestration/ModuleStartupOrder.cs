using Prirelix.Edge.Contracts.Releases;

namespace Prirelix.Edge.Service.Supervision.Orchestration;

/// <summary>
/// Orders modules so each one starts after all of its dependencies and stops before them. Modules
/// with no dependency between them keep their order in the module set.
/// </summary>
internal static class ModuleStartupOrder
{
    /// <summary>
    /// Throws ModuleOrchestrationException with UnknownDependency for a dependency that names no
    /// registered module, and with DependencyCycle when modules depend on each other in a loop.
    /// </summary>
    internal static IReadOnlyList<WindowsModuleV1> ComputeStartupOrder(ModuleRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        List<WindowsModuleV1> order = new(registry.Count);
        HashSet<string> placed = new(StringComparer.Ordinal);
        // Modules on the dependency path being walked; meeting one of them again closes a cycle.
        HashSet<string> onPath = new(StringComparer.Ordinal);
        foreach (WindowsModuleV1 module in registry.Modules)
        {
            Place(module, registry, placed, onPath, order);
        }

        return order;
    }

    internal static IReadOnlyList<WindowsModuleV1> ComputeShutdownOrder(ModuleRegistry registry)
    {
        List<WindowsModuleV1> order = [.. ComputeStartupOrder(registry)];
        order.Reverse();
        return order;
    }

    private static void Place(
        WindowsModuleV1 module,
        ModuleRegistry registry,
        HashSet<string> placed,
        HashSet<string> onPath,
        List<WindowsModuleV1> order)
    {
        if (placed.Contains(module.Id))
        {
            return;
        }

        if (!onPath.Add(module.Id))
        {
            throw new ModuleOrchestrationException(ModuleOrchestrationFailureReason.DependencyCycle);
        }

        foreach (string dependencyId in module.Dependencies)
        {
            if (!registry.TryGet(dependencyId, out WindowsModuleV1? dependency))
            {
                throw new ModuleOrchestrationException(ModuleOrchestrationFailureReason.UnknownDependency);
            }

            Place(dependency, registry, placed, onPath, order);
        }

        onPath.Remove(module.Id);
        placed.Add(module.Id);
        order.Add(module);
    }
}
