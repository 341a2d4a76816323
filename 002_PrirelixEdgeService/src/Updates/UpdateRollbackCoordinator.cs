/*
 * Declares the input and output of an update rollback. The request names the failed release and
 * the fallback release, with a supervisor for each. The result carries readiness on success or a
 * failure reason otherwise.
 */
namespace Prirelix.Edge.Service.Updates;

using System.IO.Pipes;
using System.Text.Json;
using Prirelix.Edge.Service.Releases;
using Prirelix.Edge.Service.Supervision.Orchestration;

internal sealed record UpdateRollbackRequest(
    string OperationId,
    string FailedTargetReleaseId,
    string RollbackToReleaseId,
    ModuleSupervisor FailedTargetSupervisor,
    ModuleSupervisor RollbackToSupervisor,
    string PosCoreModuleId);

internal sealed record UpdateRollbackResult(
    bool Succeeded,
    ModuleSupervisorReadiness? Readiness,
    UpdateRollbackFailureReason? FailureReason)
{
    internal static UpdateRollbackResult CreateSuccess(ModuleSupervisorReadiness readiness) => new(true, readiness, null);
    internal static UpdateRollbackResult CreateFailure(UpdateRollbackFailureReason reason) => new(false, null, reason);
}
