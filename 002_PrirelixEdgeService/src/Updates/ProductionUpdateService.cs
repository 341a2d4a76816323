/*
 * Holds the records passed through a production update: a staging request pairing raw manifest and
 * module-set bytes with an expected SHA-256 and the apply parameters, the outcome of that update,
 * and the scope and state of a verified remote command with its frame.
 */
using System.Text.Json;
using Prirelix.Edge.Service.Releases;

namespace Prirelix.Edge.Service.Updates;

internal sealed record ProductReleaseStageRequest(byte[] RawManifest,
    string ExpectedManifestSha256, byte[] RawModuleSet, IArtifactContentSource ContentSource, ApplyStagedReleaseRequest Apply);
internal sealed record ApplyStagedReleaseRequest(string OperationId, string TargetReleaseId,
    ReleaseCompatibilityTarget CompatibilityTarget, string MaintenanceExecutablePath,
    long RequiredFreeBytes, bool DatabaseStateSupportsUpdate);
internal sealed record ProductionUpdateResult(bool Succeeded, UpdateOperationState State, ProductionUpdateFailureReason? FailureReason)
{ internal static ProductionUpdateResult Success(UpdateOperationState state) => new(true, state, null);
  /// <summary>
  /// Failure records Failed unless the caller names another state; Success is the only factory that
  /// leaves the reason null.
  /// </summary>
  internal static ProductionUpdateResult Failure(ProductionUpdateFailureReason reason, UpdateOperationState state = UpdateOperationState.Failed)=> new(false,state,reason);}
internal sealed class BootstrapUpdateHandoffException : Exception { public BootstrapUpdateHandoffException() : base("edge.update.bootstrapRestarting") { } }
internal sealed record RemoteUpdateScope(string DeploymentId,string NodeDeviceId);
internal sealed record RemoteCommandState(VerifiedRemoteCommand Command,byte[] Frame,string Status);
