/*
 * Result of starting one module: started, skipped or failed.
 */
namespace Prirelix.Edge.Service.Supervision.Orchestration
{
    internal enum ModuleStartupOutcomeKind
    {
        Started,
        Skipped,
        Failed,
    }
}
