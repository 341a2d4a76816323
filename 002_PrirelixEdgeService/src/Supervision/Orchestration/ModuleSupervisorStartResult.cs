/*
 * Wraps the per-module outcomes of one start pass, with lookup by module id and an overall
 * readiness computed once in the constructor.
 */
using System.Collections.Frozen;

namespace Prirelix.Edge.Service.Supervision.Orchestration;

internal sealed class ModuleSupervisorStartResult
{
    private readonly FrozenDictionary<string, ModuleStartupOutcome> outcomesById;

    internal ModuleSupervisorStartResult(
        IReadOnlyList<ModuleStartupOutcome> outcomes,
        bool recoveredFromUncleanShutdown = false)
    {
        ArgumentNullException.ThrowIfNull(outcomes);
        Outcomes = outcomes;
        outcomesById = outcomes.ToFrozenDictionary(
            outcome => outcome.ModuleId,
            StringComparer.Ordinal);
        Readiness = ComputeReadiness(outcomes);
        RecoveredFromUncleanShutdown = recoveredFromUncleanShutdown;
    }

    internal IReadOnlyList<ModuleStartupOutcome> Outcomes { get; }

    internal ModuleSupervisorReadiness Readiness { get; }

    internal bool RecoveredFromUncleanShutdown { get; }

    /// <summary>
    /// Looking up an id that has no outcome throws KeyNotFoundException.
    /// </summary>
    internal ModuleStartupOutcome this[string moduleId] => outcomesById[moduleId];

    /// <summary>
    /// Any required module that did not start makes the result Failed immediately. Optional
    /// failures alone give Degraded, and an empty list or all-started gives Healthy. For example, a
    /// started required module plus a skipped optional one yields Degraded.
    /// </summary>
    private static ModuleSupervisorReadiness ComputeReadiness(
        IReadOnlyList<ModuleStartupOutcome> outcomes)
    {
        bool anyOptionalFailure = false;

        foreach (ModuleStartupOutcome outcome in outcomes)
        {
            if (outcome.Kind == ModuleStartupOutcomeKind.Started)
            {
                continue;
            }

            if (outcome.Required)
            {
                return ModuleSupervisorReadiness.Failed;
            }

            anyOptionalFailure = true;
        }

        return anyOptionalFailure
            ? ModuleSupervisorReadiness.Degraded
            : ModuleSupervisorReadiness.Healthy;
    }
}
