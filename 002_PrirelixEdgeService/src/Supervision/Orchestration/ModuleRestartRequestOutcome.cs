/*
 * Immutable result of a restart request, pairing the module id with an outcome kind. The static
 * factories give one shortcut per kind, each storing the given id unchanged.
 */
namespace Prirelix.Edge.Service.Supervision.Orchestration;

internal sealed record ModuleRestartRequestOutcome(
    string ModuleId,
    ModuleRestartRequestOutcomeKind Kind)
{
    internal static ModuleRestartRequestOutcome Restarted(string moduleId) =>
        new(moduleId, ModuleRestartRequestOutcomeKind.Restarted);

    internal static ModuleRestartRequestOutcome Failed(string moduleId) =>
        new(moduleId, ModuleRestartRequestOutcomeKind.Failed);

    internal static ModuleRestartRequestOutcome NotFound(string moduleId) =>
        new(moduleId, ModuleRestartRequestOutcomeKind.NotFound);

    internal static ModuleRestartRequestOutcome Conflict(string moduleId) =>
        new(moduleId, ModuleRestartRequestOutcomeKind.Conflict);
}
