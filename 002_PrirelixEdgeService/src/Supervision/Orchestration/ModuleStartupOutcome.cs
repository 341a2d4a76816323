namespace Prirelix.Edge.Service.Supervision.Orchestration;

/// <summary>
/// How one module fared in a startup pass; Required is carried along so readiness can tell a
/// failed required module from a failed optional one.
/// </summary>
internal sealed record ModuleStartupOutcome(
    string ModuleId,
    ModuleStartupOutcomeKind Kind,
    bool Required)
{
    internal static ModuleStartupOutcome Started(string moduleId, bool required) =>
        new(moduleId, ModuleStartupOutcomeKind.Started, required);

    internal static ModuleStartupOutcome Skipped(string moduleId, bool required) =>
        new(moduleId, ModuleStartupOutcomeKind.Skipped, required);

    internal static ModuleStartupOutcome Failed(string moduleId, bool required) =>
        new(moduleId, ModuleStartupOutcomeKind.Failed, required);
}
