/*
 * Decision drawn from crash evidence: restart the module, or report that the crash storm limit was
 * exceeded.
 */
namespace Prirelix.Edge.Service.Supervision.CrashEvidence
{
    internal enum ModuleCrashEvidenceDecision
    {
        Restart,
        CrashStormExceeded,
    }
}
