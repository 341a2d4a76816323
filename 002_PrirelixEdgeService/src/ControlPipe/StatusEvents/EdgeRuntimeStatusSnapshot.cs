/*
 * Defines the per-module and whole-runtime snapshot records, and folds module states into one
 * overall status. Evaluate scans every module once and notes which kinds of state appear. It then
 * ranks them: any Failed wins, then any transitional state, then any unlisted state, and otherwise
 * Healthy. An empty list gives Unknown.
 */
using Prirelix.Edge.Contracts.Runtime;
using Prirelix.Edge.Service.Supervision.Runtime;

namespace Prirelix.Edge.Service.ControlPipe.StatusEvents;
internal sealed record EdgeModuleStatusSnapshot(
    string ModuleId,
    bool Required,
    ModuleRuntimeState State);
internal static class EdgeRuntimeOverallStatusEvaluator
{
    internal static EdgeRuntimeOverallStatus Evaluate(
        IReadOnlyList<EdgeModuleStatusSnapshot> modules
    )
    {
        ArgumentNullException.ThrowIfNull(modules);

        // No modules means nothing is known, so the result is Unknown rather than Healthy.
        if (modules.Count == 0)
        {
            return EdgeRuntimeOverallStatus.Unknown;
        }

        bool hasFailed = false;
        bool hasTransitional = false;
        bool hasUnknown = false;

        foreach (EdgeModuleStatusSnapshot module in modules)
        {
            switch (module.State)
            {
                case ModuleRuntimeState.Failed:
                    hasFailed = true;
                    break;

                case ModuleRuntimeState.Starting:
                case ModuleRuntimeState.RestartBackoff:
                case ModuleRuntimeState.Updating:
                    hasTransitional = true;
                    break;

                case ModuleRuntimeState.Healthy:
                    break;

                // Any state not named above counts as unknown and can at worst produce Degraded.
                default:
                    hasUnknown = true;
                    break;
            }
        }

        // Precedence example: Failed plus Starting gives Failed, Starting plus an unlisted state
        // gives Starting, and Healthy plus an unlisted state gives Degraded.
        if (hasFailed)
        {
            return EdgeRuntimeOverallStatus.Failed;
        }

        if (hasTransitional)
        {
            return EdgeRuntimeOverallStatus.Starting;
        }

        if (hasUnknown)
        {
            return EdgeRuntimeOverallStatus.Degraded;
        }

        return EdgeRuntimeOverallStatus.Healthy;
    }
}
internal sealed record EdgeRuntimeStatusSnapshot(
    BuildMetadata Build,
    DateTimeOffset GeneratedAt,
    long Generation,
    bool ReleaseLoaded,
    IReadOnlyList<EdgeModuleStatusSnapshot> Modules
);
