/*
 * Wraps a failed crash-evidence write, keeping the underlying exception as inner.
 */
namespace Prirelix.Edge.Service.Supervision.CrashEvidence;

internal sealed class ModuleCrashEvidenceStoreException(Exception inner)
    : Exception("Failed to persist module crash evidence.", inner);
