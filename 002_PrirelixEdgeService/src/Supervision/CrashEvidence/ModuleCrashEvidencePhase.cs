/*
 * Whether crash evidence was recorded during normal runtime or during startup stabilization.
 */
namespace Prirelix.Edge.Service.Supervision.CrashEvidence
{
    internal enum ModuleCrashEvidencePhase
    {
        Runtime,
        StartupStabilization,
    }
}
