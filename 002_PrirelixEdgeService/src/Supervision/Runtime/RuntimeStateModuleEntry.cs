namespace Prirelix.Edge.Service.Supervision.Runtime;

/// <summary>
/// Persists only the manager state of one module.
/// </summary>
internal sealed record RuntimeStateModuleEntry(
    string ModuleId,
    ModuleRuntimeState State);
