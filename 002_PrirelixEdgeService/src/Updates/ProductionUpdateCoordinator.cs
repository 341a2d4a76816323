/*
 * Verifies, stages, activates and recovers release updates for the edge host, keeping each
 * operation's progress in an update journal and an operation evidence file. Every entry point
 * first takes the one-permit operationGate, so staging, applying, remote staging and startup
 * recovery never run at the same time, and the private helpers assume the caller holds it. A
 * staged release is re-read from the release store and checked against its recorded manifest hash
 * and verification proof each time it is used, not only when it is written. Activation and
 * recovery run under the supervisor runtime's update lease, and a successful target supervisor is
 * handed to that lease. Cloud-command updates also go through LocalInstallerHandoff state and may
 * end by handing control to the bootstrap coordinator instead of activating in this process.
 */
namespace Prirelix.Edge.Service.Updates;

using System.Security.Cryptography;
using System.Text.Json;
using Prirelix.Edge.Contracts.Releases;
using Prirelix.Edge.Contracts.Runtime;
using Prirelix.Edge.Service.Diagnostics;
using Prirelix.Edge.Service.Hosting;
using Prirelix.Edge.Service.Releases;
using Prirelix.Edge.Service.Supervision.Orchestration;

/// <summary>
/// Builds its journal, evidence, release and release-state stores from MachineDataPaths, so every
/// coordinator on the same paths works on the same files; only the collaborators passed in can be
/// swapped.
/// </summary>
internal sealed class ProductionUpdateCoordinator : IProductionUpdateCoordinator
{
    /// <summary>
    /// The module id that marks a release as carrying the POS core: FindPosCoreModuleId returns it
    /// only when a supervisor's registry lists it, and the remote paths find the SQLite maintenance
    /// executable under a folder with this name.
    /// </summary>
    private const string PosCoreModuleId = "Prirelix.Edge.Backend";
    private readonly MachineDataPaths paths;
    private readonly ModuleSupervisorRuntime runtime;
    private readonly ModuleLaunchFailureReporter launchFailureReporter;
    private readonly IReleaseManifestSignaturePolicy signaturePolicy;
    private readonly IStagedReleaseVerificationProof verificationProof;
    private readonly TimeProvider timeProvider;
    private readonly UpdateJournalStore journalStore;
    private readonly UpdateOperationEvidenceStore evidenceStore;
    private readonly ReleaseStore releaseStore;
    private readonly ReleaseStateStore releaseStateStore;
    private readonly IPosCoreReadinessChecker readinessChecker;
    private readonly IInstalledStorageMaintenance maintenance;
    /// <summary>
    /// Maps a release id to a new ModuleSupervisor; each supervisor created here is disposed by
    /// this class unless it is handed to the update lease with ReplaceWithStartedAsync.
    /// </summary>
    private readonly Func<string, ModuleSupervisor> supervisorFactory;
    /// <summary>
    /// Optional: only the remote paths that need a bootstrap handoff call it, and they throw
    /// InvalidOperationException when it was not supplied.
    /// </summary>
    private readonly Func<BootstrapUpdateCoordinator> bootstrap;
    /// <summary>
    /// One permit. StageAndApplyAsync, ApplyStagedAsync, RecoverStartupAsync and StageRemoteAsync
    /// wait on it and release it in finally, so at most one of them runs at a time.
    /// </summary>
    private readonly SemaphoreSlim operationGate = new(initialCount: 1, maxCount: 1);

    internal ProductionUpdateCoordinator(
        MachineDataPaths paths,
        ModuleSupervisorRuntime runtime,
        ModuleLaunchFailureReporter launchFailureReporter,
        IReleaseManifestSignaturePolicy signaturePolicy,
        IPosCoreReadinessChecker readinessChecker,
        IStagedReleaseVerificationProof? verificationProof = null,
        TimeProvider? timeProvider = null,
        IInstalledStorageMaintenance? maintenance = null,
        Func<string, ModuleSupervisor>? supervisorFactory = null,
        Func<BootstrapUpdateCoordinator>? bootstrap = null)
    {
        // Stored without a null check, unlike the required dependencies below, because a null
        // value only fails later, on the remote bootstrap paths.
        this.bootstrap = bootstrap;
        this.paths = paths ?? throw new ArgumentNullException(nameof(paths));
        this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        this.launchFailureReporter = launchFailureReporter ?? throw new ArgumentNullException(nameof(launchFailureReporter));
        this.signaturePolicy = signaturePolicy ?? throw new ArgumentNullException(nameof(signaturePolicy));
        // With no proof supplied, staged releases are sealed and checked with
        // DpapiStagedReleaseVerificationProof; the same instance has to both protect at staging
        // and verify at load, or staged releases will not load.
        this.verificationProof = verificationProof ?? new DpapiStagedReleaseVerificationProof();
        this.readinessChecker = readinessChecker ?? throw new ArgumentNullException(nameof(readinessChecker));
        this.timeProvider = timeProvider ?? TimeProvider.System;
        this.maintenance = maintenance ?? new InstalledStorageMaintenance();
        // The default factory creates a live supervisor for the requested release from the same
        // paths and launch failure reporter the coordinator was given.
        this.supervisorFactory = supervisorFactory ?? (releaseId =>
            LiveModuleSupervisorFactory.CreateForRelease(paths, this.launchFailureReporter, releaseId));
        // The stores are created here rather than injected, so tests that replace collaborators
        // still read and write the real journal, evidence and release files under paths.
        journalStore = new UpdateJournalStore(paths.UpdateJournalPath);
        evidenceStore = new UpdateOperationEvidenceStore(paths.UpdateOperationEvidencePath);
        releaseStore = new ReleaseStore(paths.ReleasesDirectory);
        releaseStateStore = new ReleaseStateStore(paths.ActiveReleaseStatePath, paths.PreviousReleaseStatePath);
    }

    /// <summary>
    /// Verifies the signed manifest and module set, opens or resumes the journal in Downloading,
    /// downloads and extracts every artifact into a staging directory, writes the manifest, its
    /// hash, the module set and a proof beside them, commits the staging, saves evidence, journals
    /// Staged, and then applies the release, all while holding the gate.
    /// </summary>
    internal async Task<ProductionUpdateResult> StageAndApplyAsync(
        ProductReleaseStageRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The apply step calls ApplyStagedCoreAsync, not ApplyStagedAsync, because the gate is not
        // reentrant: waiting on it again here would wait on the permit this method already holds.
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ReleaseManifestDocumentV1 manifestDocument;
            try
            {
                // Any non-fatal exception from signature, hash or contract checks becomes
                // VerificationFailed; nothing has been journaled yet, so no cleanup is needed.
                manifestDocument = new ReleaseManifestVerifier(signaturePolicy)
                    .Verify(request.RawManifest, request.ExpectedManifestSha256);
                ReleaseContractValidator.Validate(
                    ReleaseContractJson.DeserializeModuleSet(request.RawModuleSet),
                    manifestDocument.Manifest);
            }
            catch (Exception exception) when (!IsFatal(exception))
            {
                return ProductionUpdateResult.Failure(
                    ProductionUpdateFailureReason.VerificationFailed,
                    UpdateOperationState.Failed);
            }

            // The signed manifest decides which release is staged, so a request naming a different
            // target is rejected as InvalidRequest before the journal is touched.
            if (!string.Equals(
                manifestDocument.Manifest.ReleaseId,
                request.Apply.TargetReleaseId,
                StringComparison.Ordinal))
            {
                return ProductionUpdateResult.Failure(
                    ProductionUpdateFailureReason.InvalidRequest,
                    UpdateOperationState.Failed);
            }

            // Opens a new operation in Downloading, or resumes the same operation id if the
            // journal still shows it in Downloading; any other active operation gives Conflict,
            // and a corrupt journal also gives Conflict.
            if (!TryBeginOrResume(
                request.Apply.OperationId,
                UpdateOperationState.Downloading,
                out var failure))
            {
                return ProductionUpdateResult.Failure(failure, UpdateOperationState.Failed);
            }

            // Empty means there is no uncommitted staging to abort. It is set once BeginStaging
            // returns and cleared right after CommitStaging, so the catch below never aborts a
            // release that was already committed.
            var stagingDirectory = string.Empty;
            try
            {
                // Artifact id to local archive path, compared ordinally; ExtractArtifactsAsync
                // looks each artifact up here by the same id.
                var downloaded = new Dictionary<string, string>(StringComparer.Ordinal);
                // Downloads go through a cache under DownloadsDirectory and are tagged with the
                // operation id, so a resumed Downloading operation can reuse what it already
                // fetched.
                var cache = new ArtifactDownloadCache(paths.DownloadsDirectory);
                foreach (var artifact in manifestDocument.Manifest.Artifacts)
                {
                    downloaded[artifact.ArtifactId] = await cache.GetOrDownloadAsync(
                        request.Apply.OperationId,
                        artifact,
                        request.ContentSource,
                        cancellationToken).ConfigureAwait(false);
                }

                // Verifying is journaled before staging starts, so from here a failure goes
                // through TryRecordPreMutationFailure, which still treats Verifying as safe to
                // close as Failed.
                Append(request.Apply.OperationId, UpdateOperationState.Verifying);
                stagingDirectory = releaseStore.BeginStaging(
                    manifestDocument.Manifest.ReleaseId);
                await ExtractArtifactsAsync(
                    manifestDocument.Manifest,
                    downloaded,
                    stagingDirectory,
                    cancellationToken).ConfigureAwait(false);
                // These four file names are exactly the ones LoadVerifiedStagedRelease reads back;
                // renaming one here without changing it there makes every staged release fail
                // verification.
                await File.WriteAllBytesAsync(
                    Path.Combine(stagingDirectory, "release-manifest.json"),
                    request.RawManifest,
                    cancellationToken).ConfigureAwait(false);
                // The expected hash is stored in lowercase; LoadVerifiedStagedRelease recomputes
                // lowercase hex and compares without regard to case.
                await File.WriteAllTextAsync(
                    Path.Combine(stagingDirectory, "release-manifest.json.sha256"),
                    request.ExpectedManifestSha256.ToLowerInvariant(),
                    cancellationToken).ConfigureAwait(false);
                await File.WriteAllBytesAsync(
                    Path.Combine(stagingDirectory, "windows-module-set.json"),
                    request.RawModuleSet,
                    cancellationToken).ConfigureAwait(false);
                // The proof binds the release id, the manifest hash and the module set hash
                // together, the manifest hash lowercased as the load recomputes it. Editing either
                // JSON file after staging makes Verify fail on load.
                await File.WriteAllBytesAsync(
                    Path.Combine(stagingDirectory, "release-verification.dpapi"),
                    verificationProof.Protect(
                        manifestDocument.Manifest.ReleaseId,
                        request.ExpectedManifestSha256.ToLowerInvariant(),
                        ComputeSha256(request.RawModuleSet)),
                    cancellationToken).ConfigureAwait(false);
                // After the commit the release is in the release store under its id; a later
                // failure before Staged leaves it there but closes the operation as Failed.
                releaseStore.CommitStaging(manifestDocument.Manifest.ReleaseId, stagingDirectory);
                stagingDirectory = string.Empty;
                // The evidence is saved before Staged is journaled, as ApplyStagedCoreAsync does
                // for a new operation, so the apply below and startup recovery find it.
                evidenceStore.Save(new UpdateOperationEvidence(
                    request.Apply.OperationId,
                    releaseStateStore.LoadActive().State?.ReleaseId ?? string.Empty,
                    request.Apply.TargetReleaseId,
                    ClassifyMigration(manifestDocument.Manifest.MigrationPolicy)));
                // Staged is the only non-terminal state in which ApplyStagedCoreAsync accepts an
                // existing operation with the same id, so the apply below continues this operation
                // instead of returning Conflict.
                Append(request.Apply.OperationId, UpdateOperationState.Staged);
            }
            catch (Exception exception) when (!IsFatal(exception))
            {
                // Failures during download, extraction or file writes abort only uncommitted
                // staging, mark the operation Failed if it is still in a pre-mutation state, and
                // report StagingFailed.
                if (!string.IsNullOrEmpty(stagingDirectory))
                {
                    releaseStore.AbortStaging(stagingDirectory);
                }

                TryRecordPreMutationFailure(request.Apply.OperationId);
                return ProductionUpdateResult.Failure(
                    ProductionUpdateFailureReason.StagingFailed,
                    UpdateOperationState.Failed);
            }

            // Reached with the journal at Staged and the evidence saved, which matches the state
            // ApplyStagedCoreAsync expects for a resumed operation.
            return await ApplyStagedCoreAsync(request.Apply, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            operationGate.Release();
        }
    }

    /// <summary>
    /// Public entry for applying a release that is already staged; it only takes the gate and then
    /// runs the shared apply logic.
    /// </summary>
    public async Task<ProductionUpdateResult> ApplyStagedAsync(
        ApplyStagedReleaseRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ApplyStagedCoreAsync(request, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            operationGate.Release();
        }
    }

    /// <summary>
    /// Startup order matters: remote staging is reconciled first, then an installed-bundle
    /// operation recorded in the evidence is recovered, and only then is a plain journal recovered
    /// by the recovery driver. Any InvalidDataException from reconciliation is not caught here and
    /// reaches the caller after the gate is released.
    /// </summary>
    public async Task<ProductionUpdateResult> RecoverStartupAsync(
        CancellationToken cancellationToken)
    {
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await ReconcileRemoteStagingAsync(cancellationToken).ConfigureAwait(false);
            var journal = journalStore.Load();
            // Evidence is loaded here to choose the installed-bundle path; the plain journal path
            // below loads it again, after the journal checks.
            var evidenceLoad = evidenceStore.Load();
            if (evidenceLoad.Outcome == UpdateOperationEvidenceLoadOutcome.Loaded &&
                evidenceLoad.Evidence.LocalBundle is not null)
            {
                // When installed-bundle recovery fails, a repair receipt is attempted;
                // ReportRemoteRepairAsync sends it only for a remote command whose journal is at
                // RepairRequired, and the original failure result is still returned.
                var installed = await RecoverInstalledBundleAsync(
                    journal,
                    evidenceLoad.Evidence,
                    cancellationToken).ConfigureAwait(false);
                if (installed.Succeeded)
                {
                    return installed;
                }

                await ReportRemoteRepairAsync(evidenceLoad.Evidence.LocalBundle,
                    cancellationToken).ConfigureAwait(false);
                return installed;
            }
            // A handoff file left behind without bundle evidence cannot be tied to any operation,
            // so startup reports the evidence as invalid instead of guessing.
            if (new LocalInstallerHandoff(paths).Exists)
            {
                return ProductionUpdateResult.Failure(
                    ProductionUpdateFailureReason.RecoveryEvidenceInvalid,
                    UpdateOperationState.Failed);
            }

            // No journal means no update ever began, so startup is clean and reports Idle.
            if (journal.Outcome == UpdateJournalLoadOutcome.NotFound)
            {
                return ProductionUpdateResult.Success(UpdateOperationState.Idle);
            }

            // A finished operation needs no work: RepairRequired is reported as a recovery failure
            // and every other terminal state as success in that state.
            if (journal.Outcome == UpdateJournalLoadOutcome.Loaded &&
                UpdateOperationStateTransitions.IsTerminal(journal.Snapshot.CurrentState))
            {
                return journal.Snapshot.CurrentState == UpdateOperationState.RepairRequired
                    ? ProductionUpdateResult.Failure(
                        ProductionUpdateFailureReason.RecoveryFailed,
                        UpdateOperationState.RepairRequired)
                    : ProductionUpdateResult.Success(journal.Snapshot.CurrentState);
            }

            // Checked after the terminal case, which only applies to a Loaded journal; a corrupt
            // journal cannot be resumed.
            if (journal.Outcome == UpdateJournalLoadOutcome.Corrupt)
            {
                return ProductionUpdateResult.Failure(
                    ProductionUpdateFailureReason.RecoveryEvidenceInvalid,
                    UpdateOperationState.Failed);
            }

            // At this point the journal is neither missing nor corrupt, and if it was loaded its
            // state is not terminal.
            var abandonedState = journal.Snapshot.CurrentState;
            // These are the same states TryRecordPreMutationFailure treats as safe to close, so an
            // operation abandoned in one of them is journaled Failed and startup continues with
            // success.
            if (abandonedState is
                UpdateOperationState.Downloading or
                UpdateOperationState.Verifying or
                UpdateOperationState.Staged or
                UpdateOperationState.Preflight)
            {
                Append(journal.Snapshot.OperationId, UpdateOperationState.Failed);
                return ProductionUpdateResult.Success(UpdateOperationState.Failed);
            }

            // Past Preflight the evidence must belong to the journaled operation; evidence for a
            // different operation id cannot be used to choose the releases to recover between.
            var evidence = evidenceStore.Load();
            if (evidence.Outcome != UpdateOperationEvidenceLoadOutcome.Loaded ||
                !string.Equals(
                    evidence.Evidence.OperationId,
                    journal.Snapshot.OperationId,
                    StringComparison.Ordinal))
            {
                return ProductionUpdateResult.Failure(
                    ProductionUpdateFailureReason.RecoveryEvidenceInvalid,
                    UpdateOperationState.Failed);
            }

            try
            {
                // Proves the target release still passes staged verification before any supervisor
                // is built for it; the result itself is not needed here.
                LoadVerifiedStagedRelease(evidence.Evidence.TargetReleaseId);
            }
            catch (Exception exception) when (!IsFatal(exception))
            {
                return ProductionUpdateResult.Failure(
                    ProductionUpdateFailureReason.RecoveryEvidenceInvalid,
                    UpdateOperationState.Failed);
            }

            // The lease is taken only after every file-level check has passed, and `await using`
            // releases it when the method ends.
            await using var lease = await runtime.AcquireUpdateLeaseAsync(
                cancellationToken).ConfigureAwait(false);
            ModuleSupervisor? current = null;
            ModuleSupervisor? target = null;
            ProductionUpdateResult result;
            try
            {
                // Both supervisors belong to this method until one is handed to the lease; the
                // finally below disposes whichever reference is still set.
                current = CreateSupervisor(evidence.Evidence.CurrentReleaseId);
                target = CreateSupervisor(evidence.Evidence.TargetReleaseId);
                // The recovery driver decides from the journal whether to roll forward or back,
                // using the migration class recorded in the evidence when the operation began.
                var recovery = await new UpdateRecoveryDriver(
                    journalStore,
                    releaseStateStore,
                    readinessChecker,
                    timeProvider).RecoverAsync(
                        new UpdateRecoveryRequest(
                            evidence.Evidence.OperationId,
                            evidence.Evidence.CurrentReleaseId,
                            evidence.Evidence.TargetReleaseId,
                            current,
                            target,
                            FindPosCoreModuleId(current),
                            evidence.Evidence.MigrationClass),
                        cancellationToken).ConfigureAwait(false);
                // On rollback the lease takes the current-release supervisor and starts it;
                // setting current to null keeps the finally from disposing a supervisor the lease
                // now owns.
                if (recovery.Succeeded &&
                    recovery.Disposition == UpdateRecoveryDisposition.RolledBack)
                {
                    await lease.ReplaceWithStartedAsync(current).ConfigureAwait(false);
                    current = null;
                    result = ProductionUpdateResult.Success(UpdateOperationState.RolledBack);
                }
                else
                {
                    if (recovery.Succeeded)
                    {
                        // For any other successful disposition the reported state is whatever the
                        // driver left in the journal, or Idle if no snapshot is there.
                        var snapshot = journalStore.Load().Snapshot;
                        result = ProductionUpdateResult.Success(
                            snapshot?.CurrentState ?? UpdateOperationState.Idle);
                    }
                    else
                    {
                        // A failed recovery tells the lease that the current modules are stopped
                        // before reporting RecoveryFailed.
                        lease.MarkCurrentStopped();
                        result = ProductionUpdateResult.Failure(
                            ProductionUpdateFailureReason.RecoveryFailed,
                            UpdateOperationState.Failed);
                    }
                }
            }
            finally
            {
                if (current is not null)
                {
                    await current.DisposeAsync().ConfigureAwait(false);
                }

                if (target is not null)
                {
                    await target.DisposeAsync().ConfigureAwait(false);
                }
            }

            return result;
        }
        finally
        {
            operationGate.Release();
        }
    }

    /// <summary>
    /// Recovers an operation whose evidence carries an installed-bundle binding. It first checks
    /// that the binding, journal, evidence and data root all describe the same operation, then
    /// branches on the journal state: RepairRequired and other terminal states are reported,
    /// Succeeded is re-verified and closed, and Staged or Preflight is resumed through the
    /// activation driver. Non-fatal exceptions other than BootstrapUpdateHandoffException become
    /// RecoveryEvidenceInvalid.
    /// </summary>
    private async Task<ProductionUpdateResult> RecoverInstalledBundleAsync(
        UpdateJournalLoadResult journal,
        UpdateOperationEvidence evidence,
        CancellationToken token)
    {
        var binding = evidence.LocalBundle!;
        var handoff = new LocalInstallerHandoff(paths);
        try
        {
            // The data root is compared without regard to case, while operation and release ids
            // use exact string equality; any mismatch means the binding belongs to another install
            // or operation.
            if (journal.Outcome != UpdateJournalLoadOutcome.Loaded ||
                journal.Snapshot.OperationId != evidence.OperationId ||
                !string.Equals(binding.DataRoot, paths.RootDirectory, StringComparison.OrdinalIgnoreCase) ||
                binding.OperationId != evidence.OperationId ||
                binding.SourceReleaseId != evidence.CurrentReleaseId ||
                binding.TargetReleaseId != evidence.TargetReleaseId)
            {
                throw new InvalidDataException();
            }

            if (journal.Snapshot.CurrentState == UpdateOperationState.RepairRequired)
            {
                return ProductionUpdateResult.Failure(
                    ProductionUpdateFailureReason.RecoveryFailed,
                    UpdateOperationState.RepairRequired);
            }

            // A Succeeded journal is re-proven from disk before the handoff is finished: build
            // identity, remembered handoff, active release, manifest and module set hashes, and
            // every storage.
            if (journal.Snapshot.CurrentState == UpdateOperationState.Succeeded)
            {
                // For a remote command, the running host must be exactly the build the command
                // named, in both version and source commit; otherwise success cannot be attributed
                // to this binding.
                if (binding.RemoteCommand is not null)
                {
                    var build = BuildMetadataReader.Read(typeof(ProductionUpdateCoordinator).Assembly);
                    if (build.ComponentVersion != binding.RemoteCommand.Command.ReleaseVersion ||
                        build.SourceCommit != binding.RemoteCommand.Command.SourceCommit)
                    {
                        throw new InvalidDataException();
                    }
                }
                // Prefers the handoff remembered for the target release and falls back to the
                // current one; the two are compared by hashing their JSON serialization, so any
                // field difference fails.
                var remembered = handoff.LoadRelease(binding.TargetReleaseId, verificationProof) ?? handoff.Load(verificationProof);
                if (LocalInstallerHandoff.Hash(JsonSerializer.SerializeToUtf8Bytes(remembered)) !=
                    LocalInstallerHandoff.Hash(JsonSerializer.SerializeToUtf8Bytes(binding)))
                {
                    throw new InvalidDataException();
                }
                // After success the active release has to be the target, and its directory has to
                // still exist in the release store.
                var terminalActive = releaseStateStore.LoadActive();
                if (terminalActive.Outcome != ReleaseActivationStateLoadOutcome.Loaded ||
                    terminalActive.State.ReleaseId != binding.TargetReleaseId ||
                    !releaseStore.TryGetReleaseDirectory(binding.TargetReleaseId, out var activeDirectory))
                {
                    throw new InvalidDataException();
                }
                LoadVerifiedStagedRelease(binding.TargetReleaseId);
                // The manifest and module set files in the active directory must still hash to the
                // values captured in the binding.
                if (InstalledStorageTargets.Hash(Path.Combine(
                        activeDirectory,
                        "release-manifest.json")) != binding.ManifestSHA256 ||
                    InstalledStorageTargets.Hash(Path.Combine(
                        activeDirectory,
                        "windows-module-set.json")) != binding.ModuleSetSHA256)
                {
                    throw new InvalidDataException();
                }
                // Held for the rest of this branch over the active directory and the files listed
                // in the binding, while the manifest is read and the storages are inspected.
                using var readLease = new InstalledPayloadReadLease(
                    activeDirectory,
                    binding.Files);
                var terminalManifest = ReleaseContractJson.ParseVerifiedManifest(
                    File.ReadAllBytes(Path.Combine(
                        activeDirectory, "release-manifest.json"))).Manifest;
                // Each storage owner of the active release is inspected again; Single throws, and
                // the call ends as evidence invalid, unless the binding has exactly one inspected
                // entry and one target entry for that storage id.
                foreach (var owner in InstalledStorageTargets.Create(
                             paths,
                             activeDirectory,
                             terminalManifest))
                {
                    var terminalObserved = maintenance.Inspect(
                        owner.MaintenancePath,
                        owner.DatabasePath,
                        owner.StorageId);
                    var evidenceState = binding.InspectedStorages
                        .Single(state => state.StorageId == owner.StorageId);
                    // The last argument is true when the storage is required, was present when the
                    // bundle was inspected, or is present now.
                    InstalledStorageTargets.Verify(
                        terminalObserved,
                        owner,
                        binding.TargetStorages.Single(storage => storage.StorageId == owner.StorageId),
                        owner.Required || evidenceState.Present || terminalObserved.Present);
                }
                // The active handoff is remembered before Finish, so a later startup that finds no
                // handoff file still reaches this branch through LoadRelease and succeeds again.
                handoff.RememberActive(binding, verificationProof);
                if (handoff.Exists)
                {
                    handoff.Finish();
                }
                return ProductionUpdateResult.Success(UpdateOperationState.Succeeded);
            }

            // A cloud command that was journaled Failed before any attempt began did not touch
            // storage, so it is reported as an ordinary Failed instead of a recovery failure.
            if (binding.Origin == "signed-cloud-command-v1" &&
                journal.Snapshot.CurrentState == UpdateOperationState.Failed &&
                !evidence.Attempted)
            {
                return ProductionUpdateResult.Success(UpdateOperationState.Failed);
            }
            // Any other terminal state, such as RolledBack, or Failed after an attempt, is
            // reported as RecoveryFailed with that state.
            if (UpdateOperationStateTransitions.IsTerminal(journal.Snapshot.CurrentState))
            {
                return ProductionUpdateResult.Failure(
                    ProductionUpdateFailureReason.RecoveryFailed,
                    journal.Snapshot.CurrentState);
            }

            // From here the operation is not terminal: the live handoff file must still exist and
            // match the binding byte-for-byte through its serialized hash.
            var persisted = handoff.Load(verificationProof);
            if (LocalInstallerHandoff.Hash(JsonSerializer.SerializeToUtf8Bytes(persisted)) !=
                LocalInstallerHandoff.Hash(JsonSerializer.SerializeToUtf8Bytes(binding)))
            {
                throw new InvalidDataException();
            }
            // The staged target must pass the full staged verification, and its directory must
            // hold the manifest and module set the binding hashed.
            var staged = LoadVerifiedStagedRelease(binding.TargetReleaseId);
            if (!releaseStore.TryGetReleaseDirectory(binding.TargetReleaseId, out var targetDirectory))
            {
                throw new InvalidDataException();
            }
            if (InstalledStorageTargets.Hash(Path.Combine(
                    targetDirectory,
                    "release-manifest.json")) != binding.ManifestSHA256 ||
                InstalledStorageTargets.Hash(Path.Combine(
                    targetDirectory,
                    "windows-module-set.json")) != binding.ModuleSetSHA256)
            {
                throw new InvalidDataException();
            }

            // A deliberate readiness-only shutdown, or a crash before the
            // first attempt began, retains its durable staged bundle. Runtime
            // startup must recover it before any ordinary supervised start can
            // activate the abandoned target. A post-attempt Failed journal is
            // not inferred as user-requeueable; it remains repair evidence.
            using var payloadLease = new InstalledPayloadReadLease(
                targetDirectory,
                binding.Files);
            // Operator precedence makes this "not loaded, or neither source nor target": the
            // active release may already be the target if the crash came after activation was
            // recorded.
            var activeLoad = releaseStateStore.LoadActive();
            if (activeLoad.Outcome != ReleaseActivationStateLoadOutcome.Loaded ||
                activeLoad.State.ReleaseId != binding.SourceReleaseId &&
                activeLoad.State.ReleaseId != binding.TargetReleaseId)
            {
                throw new InvalidDataException();
            }

            // Any state after Preflight means activation had begun, so it is never retried here.
            // The journal goes to RepairRequired either way; snapshot evidence that fails
            // VerifySnapshots is reported as evidence invalid, and valid snapshots as a plain
            // recovery failure.
            if (journal.Snapshot.CurrentState != UpdateOperationState.Staged &&
                journal.Snapshot.CurrentState != UpdateOperationState.Preflight)
            {
                try
                {
                    VerifySnapshots(
                        evidence,
                        targetDirectory,
                        staged.Manifest.Manifest);
                }
                catch (Exception exception) when (!IsFatal(exception))
                {
                    Append(evidence.OperationId, UpdateOperationState.RepairRequired);
                    return ProductionUpdateResult.Failure(
                        ProductionUpdateFailureReason.RecoveryEvidenceInvalid,
                        UpdateOperationState.RepairRequired);
                }
                Append(evidence.OperationId, UpdateOperationState.RepairRequired);
                return ProductionUpdateResult.Failure(
                    ProductionUpdateFailureReason.RecoveryFailed,
                    UpdateOperationState.RepairRequired);
            }

            // Resuming from Staged or Preflight requires that nothing has been activated yet, so
            // the active release must still be the source.
            if (activeLoad.State.ReleaseId != binding.SourceReleaseId)
            {
                throw new InvalidDataException();
            }
            // A false result means the command window closed and the operation was already
            // journaled Failed; a BootstrapUpdateHandoffException from this call passes through
            // the method's catch.
            if (binding.Origin == "signed-cloud-command-v1" &&
                !await VerifyRemoteRecoveryAsync(binding, token).ConfigureAwait(false))
            {
                return ProductionUpdateResult.Success(UpdateOperationState.Failed);
            }

            // Each target storage is inspected and checked against its target entry in the
            // binding; the false flag only marks the storage as not forced present.
            var owners = InstalledStorageTargets.Create(
                paths,
                targetDirectory,
                staged.Manifest.Manifest);
            var observed = new List<StorageInspection>();
            foreach (var owner in owners)
            {
                var observation = maintenance.Inspect(
                    owner.MaintenancePath,
                    owner.DatabasePath,
                    owner.StorageId);
                InstalledStorageTargets.Verify(
                    observation,
                    owner,
                    binding.TargetStorages.Single(
                        storage => storage.StorageId == owner.StorageId),
                    false);
                observed.Add(observation);
            }
            // The live inspections must match the recorded ones exactly, by count, storage id,
            // presence and JSON of the state. For example, if pos-backend was recorded present
            // with plan version 3 and now reports version 4, the serialized states differ and the
            // resume is refused.
            if (observed.Count != binding.InspectedStorages.Count ||
                observed.Any(o => !binding.InspectedStorages.Any(
                    p => p.StorageId == o.StorageId &&
                        p.Present == o.Present &&
                        JsonSerializer.Serialize(p.State) ==
                            JsonSerializer.Serialize(o.State))))
            {
                throw new InvalidDataException();
            }

            // Cloud commands also require the POS backend storage to still be at an update-ready
            // point; Single throws if the target release has no pos-backend owner.
            if (binding.Origin == "signed-cloud-command-v1")
            {
                var owner = owners.Single(o => o.StorageId == "pos-backend");
                if (!InstalledStorageMaintenance.IsUpdateReady(
                        owner.MaintenancePath,
                        owner.DatabasePath))
                {
                    throw new InvalidDataException("edge.update.safePointChanged");
                }
            }

            // The attempt is recorded before Preflight is journaled or the lease is taken:
            // afterwards a Failed journal no longer takes the un-attempted branch above, and
            // ReconcileRemoteStagingAsync rejects this evidence.
            handoff.BeginAttempt(evidence.OperationId);
            evidence = evidence with { Attempted = true };
            evidenceStore.Save(evidence);
            // Only Staged moves to Preflight; a resumed Preflight stays where it is, and the
            // activation driver continues from it.
            if (journal.Snapshot.CurrentState == UpdateOperationState.Staged)
            {
                Append(evidence.OperationId, UpdateOperationState.Preflight);
            }
            await using var lease = await runtime.AcquireUpdateLeaseAsync(token)
                .ConfigureAwait(false);
            ModuleSupervisor? target = null;
            ProductionUpdateResult result;
            try
            {
                target = CreateSupervisor(binding.TargetReleaseId);
                var posCoreModuleId = FindPosCoreModuleId(target);
                // Backups go under BackupsDirectory/operationId, the same root VerifySnapshots
                // requires of every snapshot path during a later repair check.
                var posBackupRoot = Path.Combine(paths.BackupsDirectory, evidence.OperationId);
                var build = BuildMetadataReader.Read(typeof(ProductionUpdateCoordinator).Assembly);
                // The compatibility target describes this host: the running build version and the
                // current schema version of the pos-backend storage plan. For example, a plan at
                // CurrentVersion 12 gives 12, a missing pos-backend gives 0, and a value above
                // int.MaxValue throws OverflowException, which ends as evidence invalid.
                var compatibility = new ReleaseCompatibilityTarget(
                    "windows",
                    "amd64",
                    new ReleaseRuntimeCompatibility(
                        null,
                        build.ComponentVersion,
                        checked((int)(observed
                            .SingleOrDefault(o => o.StorageId == "pos-backend")
                            ?.State?.Plan.CurrentVersion ?? 0L)),
                        new HashSet<string>(new[] { "1" }, StringComparer.Ordinal),
                        new HashSet<string>(EdgeHostCapabilitiesV1.All, StringComparer.Ordinal)));
                // True only when every storage owner has a matching observation, which the
                // preflight receives as its database-state flag.
                var allBindingsSnapshot = observed.Count == owners.Count &&
                    owners.All(owner => observed.Any(o => o.StorageId == owner.StorageId));
                var preflight = new UpdatePreflightRequest(
                    binding.SourceReleaseId,
                    binding.TargetReleaseId,
                    staged.Manifest.Manifest,
                    staged.ModuleSet,
                    compatibility,
                    paths.RootDirectory,
                    posBackupRoot,
                    paths.StateDirectory,
                    checked(staged.Manifest.Manifest.Artifacts
                        .Sum(a => a.SizeBytes) * 3),
                    allBindingsSnapshot);
                // The snapshot runner gets the owners, the recorded observations and targets, and
                // the evidence store and evidence, in place of the process runner the plain apply
                // path uses for backups.
                var snapshotRunner = new InstalledBundleSnapshotRunner(
                    paths, owners, observed, binding.TargetStorages, maintenance,
                    evidenceStore, evidence, token);
                // Readiness for installed bundles checks the storages through maintenance as well
                // as the POS readiness checker; it is told whether the target has a POS core
                // module.
                var readiness = new InstalledBundleReadiness(
                    owners,
                    binding.TargetStorages,
                    observed,
                    maintenance,
                    readinessChecker,
                    posCoreModuleId is not null);
                // The backup request uses the first storage owner's maintenance and database
                // paths, or a placeholder path under the target directory when there are no
                // owners; the final callback remembers the binding as the active handoff.
                var activation = await new UpdateActivationDriver(
                        journalStore,
                        new UpdatePreflightCheck(releaseStore),
                        new PosSafeBackupExecutor(snapshotRunner, new PosSafeBackupFileSystem()),
                        releaseStateStore,
                        readiness,
                        timeProvider).ActivateAsync(
                            new UpdateActivationRequest(
                                evidence.OperationId,
                                preflight,
                                new PosBackupRequest(
                                    owners.FirstOrDefault()?.MaintenancePath ?? Path.Combine(
                                        targetDirectory,
                                        "no-storage"),
                                    owners.FirstOrDefault()?.DatabasePath ?? paths.RootDirectory,
                                    posBackupRoot,
                                    "windows_edge_host_update",
                                    TimeSpan.FromMinutes(5)),
                                lease.Current,
                                target,
                                posCoreModuleId,
                                evidence.MigrationClass,
                                () => handoff.RememberActive(binding, verificationProof)),
                            token).ConfigureAwait(false);
                // On success the handoff is finished and the lease takes and starts the target;
                // clearing target keeps the finally from disposing it.
                if (activation.Succeeded)
                {
                    handoff.Finish();
                    await lease.ReplaceWithStartedAsync(target).ConfigureAwait(false);
                    target = null;
                    result = ProductionUpdateResult.Success(UpdateOperationState.Succeeded);
                }
                else
                {
                    // On failure the reported state is whatever the activation driver left in the
                    // journal.
                    lease.MarkCurrentStopped();
                    result = ProductionUpdateResult.Failure(
                        ProductionUpdateFailureReason.ActivationFailed,
                        journalStore.Load().Snapshot.CurrentState);
                }
            }
            finally
            {
                if (target is not null)
                {
                    await target.DisposeAsync().ConfigureAwait(false);
                }
            }
            return result;
        }
        catch (Exception exception) when (
            !IsFatal(exception) &&
            exception is not BootstrapUpdateHandoffException)
        {
            return ProductionUpdateResult.Failure(
                ProductionUpdateFailureReason.RecoveryEvidenceInvalid,
                journal.Snapshot?.CurrentState ?? UpdateOperationState.Failed);
        }
    }

    /// <summary>
    /// Checks that the recorded snapshots are complete and unchanged for every storage that was
    /// present at inspection: one snapshot per owner, each a regular file under its operation and
    /// storage backup folder with the recorded size and SHA-256. Any mismatch throws
    /// InvalidDataException, and Single throws if a snapshot names a storage outside that set or
    /// two owners share an id.
    /// </summary>
    private void VerifySnapshots(
        UpdateOperationEvidence evidence,
        string targetDirectory,
        ReleaseManifestV1 manifest)
    {
        // The lease's catalog ownership predicate is transient process state.
        // Durable repair must rebind snapshots from persisted observed
        // storages, or a crash/restart after a later capture failure would
        // reject valid earlier snapshots and prevent forward repair.
        var owners = InstalledStorageTargets.Create(
                paths,
                targetDirectory,
                manifest)
            .Where(owner => evidence.LocalBundle!.InspectedStorages.Any(
                state => state.StorageId == owner.StorageId && state.Present))
            .ToArray();
        // Counts have to match, so a snapshot missing for one present storage fails here even if
        // every other snapshot is valid.
        if (evidence.Snapshots is null || evidence.Snapshots.Count != owners.Length)
        {
            throw new InvalidDataException("edge.update.snapshotEvidenceIncomplete");
        }

        foreach (var snapshot in evidence.Snapshots)
        {
            var owner = owners.Single(target =>
                target.StorageId == snapshot.State.Plan.StorageID);
            // The trailing separator keeps a sibling folder from passing the prefix test; without
            // it, a path under "pos-backend2" would start with the root of "pos-backend".
            var root = Path.Combine(paths.BackupsDirectory, evidence.OperationId, owner.StorageId) +
                Path.DirectorySeparatorChar;
            // The prefix test ignores case; reparse points are rejected so the file checked is the
            // file under the root, and File.GetAttributes or FileInfo throw if the snapshot is
            // missing.
            if (!Path.GetFullPath(snapshot.Path).StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
                (File.GetAttributes(snapshot.Path) & FileAttributes.ReparsePoint) != 0 ||
                new FileInfo(snapshot.Path).Length != snapshot.SizeBytes ||
                InstalledStorageTargets.Hash(snapshot.Path) != snapshot.SHA256)
            {
                throw new InvalidDataException("edge.update.snapshotEvidenceInvalid");
            }
        }
    }

    /// <summary>
    /// The parsed, verified manifest document paired with the module set that was validated against
    /// it.
    /// </summary>
    private sealed record VerifiedStagedRelease(
        ReleaseManifestDocumentV1 Manifest,
        WindowsModuleSetV1 ModuleSet);

    /// <summary>
    /// Applies an already staged release; the caller must hold the gate. It validates the request,
    /// checks the active release, verifies the staged files, opens or resumes the operation in
    /// Staged, checks the evidence, journals Preflight, and runs the activation driver under the
    /// update lease, with a rollback driver if activation leaves the journal at RollingBack.
    /// </summary>
    private async Task<ProductionUpdateResult> ApplyStagedCoreAsync(
        ApplyStagedReleaseRequest request,
        CancellationToken cancellationToken)
    {
        if (!IsValid(request))
        {
            return ProductionUpdateResult.Failure(
                ProductionUpdateFailureReason.InvalidRequest,
                UpdateOperationState.Failed);
        }

        // The source release for the evidence and the rollback comes from the active state, not
        // from the request.
        var activeLoad = releaseStateStore.LoadActive();

        if (activeLoad.Outcome != ReleaseActivationStateLoadOutcome.Loaded ||
            activeLoad.State is null)
        {
            return ProductionUpdateResult.Failure(
                ProductionUpdateFailureReason.ActiveReleaseUnavailable,
                UpdateOperationState.Failed);
        }

        // Asking for the release that is already active succeeds without writing to the journal,
        // so a repeated apply has no effect.
        if (string.Equals(activeLoad.State.ReleaseId, request.TargetReleaseId, StringComparison.Ordinal))
        {
            return ProductionUpdateResult.Success(UpdateOperationState.Succeeded);
        }

        VerifiedStagedRelease verified;
        try
        {
            // Verification failure is reported before any journal entry for this operation is
            // written.
            verified = LoadVerifiedStagedRelease(request.TargetReleaseId);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return ProductionUpdateResult.Failure(
                ProductionUpdateFailureReason.VerificationFailed,
                UpdateOperationState.Failed);
        }

        // The migration class is derived from the staged manifest, so the evidence comparison
        // below fails if the staged release changed since the evidence was saved.
        var automatedMigrationClass = ClassifyMigration(verified.Manifest.Manifest.MigrationPolicy);
        var journal = journalStore.Load();
        if (journal.Outcome == UpdateJournalLoadOutcome.Corrupt)
        {
            return ProductionUpdateResult.Failure(
                ProductionUpdateFailureReason.Conflict,
                UpdateOperationState.Failed);
        }

        // With no journal, or one whose last operation finished, this becomes a new operation:
        // evidence is saved first, then Staged is journaled, so recovery never sees Staged without
        // evidence.
        if (journal.Outcome == UpdateJournalLoadOutcome.NotFound ||
            UpdateOperationStateTransitions.IsTerminal(journal.Snapshot.CurrentState))
        {
            evidenceStore.Save(new UpdateOperationEvidence(
                request.OperationId,
                activeLoad.State.ReleaseId,
                request.TargetReleaseId,
                automatedMigrationClass));
            Append(request.OperationId, UpdateOperationState.Staged);
        }
        else if (!string.Equals(
                     journal.Snapshot.OperationId,
                     request.OperationId,
                     StringComparison.Ordinal) ||
                 journal.Snapshot.CurrentState != UpdateOperationState.Staged)
        {
            return ProductionUpdateResult.Failure(
                ProductionUpdateFailureReason.Conflict,
                UpdateOperationState.Failed);
        }

        // Evidence is compared by record equality with the expected values, so a different source
        // release, target or migration class closes the operation as Failed.
        var evidenceLoad = evidenceStore.Load();
        if (evidenceLoad.Outcome != UpdateOperationEvidenceLoadOutcome.Loaded ||
            evidenceLoad.Evidence != new UpdateOperationEvidence(
                request.OperationId,
                activeLoad.State.ReleaseId,
                request.TargetReleaseId,
                automatedMigrationClass))
        {
            TryRecordPreMutationFailure(request.OperationId);
            return ProductionUpdateResult.Failure(
                ProductionUpdateFailureReason.RecoveryEvidenceInvalid,
                UpdateOperationState.Failed);
        }

        // Preflight is journaled before the lease is taken, so a crash from here on is a
        // non-pre-mutation operation as far as startup recovery is concerned.
        Append(request.OperationId, UpdateOperationState.Preflight);
        await using var lease = await runtime.AcquireUpdateLeaseAsync(
            cancellationToken).ConfigureAwait(false);
        ModuleSupervisor? target = null;
        try
        {
            target = CreateSupervisor(request.TargetReleaseId);
            long requiredFreeBytes;
            try
            {
                // The request may ask for more space, but never for less than three times the
                // artifact total; for a request of 200 and artifacts totalling 100, 300 is
                // required.
                requiredFreeBytes = Math.Max(
                    request.RequiredFreeBytes,
                    checked(verified.Manifest.Manifest.Artifacts.Sum(
                        static artifact => artifact.SizeBytes) * 3));
            }
            catch (OverflowException)
            {
                return ProductionUpdateResult.Failure(
                    ProductionUpdateFailureReason.InvalidRequest,
                    UpdateOperationState.Failed);
            }

            // This path backs up to PosEdgeBackupDirectory and uses the root directory as the
            // state directory, and it takes the database-state flag from the request.
            var preflight = new UpdatePreflightRequest(
                activeLoad.State.ReleaseId,
                request.TargetReleaseId,
                verified.Manifest.Manifest,
                verified.ModuleSet,
                request.CompatibilityTarget,
                paths.RootDirectory,
                paths.PosEdgeBackupDirectory,
                paths.RootDirectory,
                requiredFreeBytes,
                request.DatabaseStateSupportsUpdate);
            // Uses the process-based backup runner and the plain readiness checker, and passes no
            // callback, unlike the installed-bundle path.
            var activation = await new UpdateActivationDriver(
                    journalStore,
                    new UpdatePreflightCheck(releaseStore),
                    new PosSafeBackupExecutor(new PosSafeBackupProcessRunner(), new PosSafeBackupFileSystem()),
                    releaseStateStore,
                    readinessChecker,
                    timeProvider).ActivateAsync(
                        new UpdateActivationRequest(
                            request.OperationId,
                            preflight,
                            new PosBackupRequest(
                                request.MaintenanceExecutablePath,
                                paths.PosEdgeDatabasePath,
                                paths.PosEdgeBackupDirectory,
                                "windows_edge_host_update",
                                TimeSpan.FromMinutes(5)),
                            lease.Current,
                            target,
                            FindPosCoreModuleId(target),
                            automatedMigrationClass),
                        cancellationToken).ConfigureAwait(false);
            if (activation.Succeeded)
            {
                await lease.ReplaceWithStartedAsync(target).ConfigureAwait(false);
                target = null;
                return ProductionUpdateResult.Success(UpdateOperationState.Succeeded);
            }

            // Only a journal left at RollingBack is rolled back here; any other failed activation
            // stops the current modules and reports the journal state, or RepairRequired if there
            // is no snapshot.
            var latest = journalStore.Load();
            if (latest.Outcome != UpdateJournalLoadOutcome.Loaded ||
                latest.Snapshot.CurrentState != UpdateOperationState.RollingBack)
            {
                lease.MarkCurrentStopped();
                return ProductionUpdateResult.Failure(
                    ProductionUpdateFailureReason.ActivationFailed,
                    journalStore.Load().Snapshot?.CurrentState ?? UpdateOperationState.RepairRequired);
            }

            // Rolls back from the target to the release that was active when the apply began,
            // handing the lease's current supervisor back as the one to restore.
            var rollback = await new UpdateRollbackDriver(
                    journalStore,
                    releaseStateStore,
                    readinessChecker,
                    timeProvider).RollbackAsync(
                        new UpdateRollbackRequest(
                            request.OperationId,
                            request.TargetReleaseId,
                            activeLoad.State.ReleaseId,
                            target,
                            lease.Current,
                            FindPosCoreModuleId(lease.Current)),
                        cancellationToken).ConfigureAwait(false);
            // A successful rollback still reports ActivationFailed, with RolledBack as the state;
            // target is still set, so the finally disposes it.
            if (rollback.Succeeded)
            {
                return ProductionUpdateResult.Failure(
                    ProductionUpdateFailureReason.ActivationFailed,
                    UpdateOperationState.RolledBack);
            }

            lease.MarkCurrentStopped();
            return ProductionUpdateResult.Failure(
                ProductionUpdateFailureReason.ActivationFailed,
                journalStore.Load().Snapshot?.CurrentState ?? UpdateOperationState.RepairRequired);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            TryRecordPreMutationFailure(request.OperationId);
            return ProductionUpdateResult.Failure(
                ProductionUpdateFailureReason.ActivationFailed,
                UpdateOperationState.Failed);
        }
        finally
        {
            if (target is not null)
            {
                await target.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Reads the manifest, its recorded hash, the module set and the proof from the release
    /// directory, recomputes the manifest hash, and requires both the hash match and the proof over
    /// release id, manifest hash and module set hash. It then parses the manifest, requires its
    /// release id to equal the requested one, and validates the module set against it. Mismatches
    /// throw InvalidOperationException, and missing files throw from File.
    /// </summary>
    private VerifiedStagedRelease LoadVerifiedStagedRelease(string releaseId)
    {
        if (!releaseStore.TryGetReleaseDirectory(releaseId, out var releaseDirectory))
        {
            throw new InvalidOperationException("edge.update.stagedReleaseMissing");
        }

        var rawManifest = File.ReadAllBytes(Path.Combine(
            releaseDirectory,
            "release-manifest.json"));
        var recordedHash = File.ReadAllText(Path.Combine(
            releaseDirectory,
            "release-manifest.json.sha256")).Trim();
        // Lowercase hex, matching both the hash file written at staging and the value the proof
        // was created over.
        var actualHash = Convert.ToHexString(SHA256.HashData(rawManifest)).ToLowerInvariant();
        var rawModuleSet = File.ReadAllBytes(Path.Combine(
            releaseDirectory,
            "windows-module-set.json"));
        var verificationProof = File.ReadAllBytes(Path.Combine(
            releaseDirectory,
            "release-verification.dpapi"));
        if (!string.Equals(actualHash, recordedHash, StringComparison.OrdinalIgnoreCase) ||
            !this.verificationProof.Verify(
                verificationProof,
                releaseId,
                actualHash,
                ComputeSha256(rawModuleSet)))
        {
            throw new InvalidOperationException(
                "edge.update.stagedVerificationProofInvalid");
        }

        var manifest = ReleaseContractJson.ParseVerifiedManifest(rawManifest);
        if (!string.Equals(manifest.Manifest.ReleaseId, releaseId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("edge.update.releaseIdentityMismatch");
        }

        var moduleSet = ReleaseContractJson.DeserializeModuleSet(rawModuleSet);
        ReleaseContractValidator.Validate(moduleSet, manifest.Manifest);
        return new VerifiedStagedRelease(
            manifest,
            moduleSet);
    }

    /// <summary>
    /// Extracts each artifact into the folder its component declares in InitialReleaseLayout; a
    /// component not listed there, or an artifact with no downloaded archive, throws
    /// componentUnsupported before anything is extracted for it.
    /// </summary>
    private async Task ExtractArtifactsAsync(
        ReleaseManifestV1 manifest,
        IReadOnlyDictionary<string, string> downloaded,
        string stagingDirectory,
        CancellationToken cancellationToken)
    {
        // ToDictionary throws if two layout candidates share a component name.
        var components = InitialReleaseLayout.Candidates
            .ToDictionary(item => item.Component, StringComparer.Ordinal);
        var extractor = new ArtifactArchiveExtractor();
        foreach (var artifact in manifest.Artifacts)
        {
            if (!components.TryGetValue(artifact.Component, out var component) ||
                !downloaded.TryGetValue(artifact.ArtifactId, out var archivePath))
            {
                throw new InvalidOperationException("edge.update.componentUnsupported");
            }

            // The layout uses '/' separators, which are converted so the path joins correctly on
            // this platform.
            var destination = Path.Combine(
                stagingDirectory,
                component.ExtractRelativePath.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(destination);
            await extractor.ExtractAsync(
                artifact,
                archivePath,
                destination,
                cancellationToken).ConfigureAwait(false);
        }
    }

    private ModuleSupervisor CreateSupervisor(string releaseId)
    {
        return supervisorFactory(releaseId);
    }

    /// <summary>
    /// Returns PosCoreModuleId only when the supervisor's registry lists a module with exactly that
    /// id, otherwise null, which tells the activation and readiness steps that there is no POS
    /// core.
    /// </summary>
    private static string? FindPosCoreModuleId(ModuleSupervisor supervisor)
    {
        return supervisor.Registry().Modules.Any(
            module => string.Equals(
                module.Id,
                PosCoreModuleId,
                StringComparison.Ordinal))
            ? PosCoreModuleId
            : null;
    }

    /// <summary>
    /// Lowercase hex SHA-256, the form used for the module set hash in the verification proof.
    /// </summary>
    private static string ComputeSha256(ReadOnlySpan<byte> contents)
    {
        return Convert.ToHexString(SHA256.HashData(contents)).ToLowerInvariant();
    }

    /// <summary>
    /// Only "forward-only" and "restore-required" give ForwardOnly; every other value, including an
    /// empty string, gives Reversible.
    /// </summary>
    private static UpdateMigrationClass ClassifyMigration(string migrationPolicy)
    {
        return migrationPolicy is "forward-only" or "restore-required"
            ? UpdateMigrationClass.ForwardOnly
            : UpdateMigrationClass.Reversible;
    }

    /// <summary>
    /// Starts or resumes an operation at initialState. An invalid id gives InvalidRequest, and a
    /// corrupt journal gives Conflict. An unfinished operation resumes only if it has the same id
    /// and is in initialState; otherwise this returns Conflict. With no journal, or a finished one,
    /// initialState is appended and true is returned.
    /// </summary>
    private bool TryBeginOrResume(
        string operationId,
        UpdateOperationState initialState,
        out ProductionUpdateFailureReason failure)
    {
        failure = ProductionUpdateFailureReason.Conflict;
        if (!LocalOperationId.IsValid(operationId))
        {
            failure = ProductionUpdateFailureReason.InvalidRequest;
            return false;
        }

        var journal = journalStore.Load();
        if (journal.Outcome == UpdateJournalLoadOutcome.Corrupt)
        {
            return false;
        }

        if (journal.Outcome == UpdateJournalLoadOutcome.Loaded &&
            !UpdateOperationStateTransitions.IsTerminal(journal.Snapshot.CurrentState))
        {
            return string.Equals(journal.Snapshot.OperationId, operationId, StringComparison.Ordinal) &&
                journal.Snapshot.CurrentState == initialState;
        }

        Append(operationId, initialState);
        return true;
    }

    /// <summary>
    /// Closes an operation as Failed only while it is this id and still in a state before any
    /// mutation; it is best effort, and any non-fatal exception, including a journal write failure,
    /// is swallowed so the original failure result is still returned.
    /// </summary>
    private void TryRecordPreMutationFailure(string operationId)
    {
        try
        {
            var journal = journalStore.Load();
            if (journal.Outcome == UpdateJournalLoadOutcome.Loaded &&
                string.Equals(journal.Snapshot.OperationId, operationId, StringComparison.Ordinal) &&
                journal.Snapshot.CurrentState is
                    UpdateOperationState.Downloading or
                    UpdateOperationState.Verifying or
                    UpdateOperationState.Staged or
                    UpdateOperationState.Preflight)
            {
                Append(operationId, UpdateOperationState.Failed);
            }
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
        }
    }

    /// <summary>
    /// Every journal entry is stamped with the injected time provider, so tests can control the
    /// timestamps.
    /// </summary>
    private void Append(string operationId, UpdateOperationState state)
    {
        journalStore.Append(operationId, state, timeProvider.GetUtcNow());
    }

    /// <summary>
    /// The maintenance executable path has to be fully qualified and the free-space request
    /// non-negative; the ids are checked by their own format validators.
    /// </summary>
    private static bool IsValid(ApplyStagedReleaseRequest request)
    {
        return LocalOperationId.IsValid(request.OperationId) &&
            ReleaseDirectoryName.IsValidReleaseId(request.TargetReleaseId) &&
            request.CompatibilityTarget is not null &&
            Path.IsPathFullyQualified(request.MaintenanceExecutablePath) &&
            request.RequiredFreeBytes >= 0;
    }

    /// <summary>
    /// Only these three exception types escape the catch-all handlers in this class; every other
    /// exception is turned into a failure result or swallowed.
    /// </summary>
    private static bool IsFatal(Exception exception)
    {
        return exception is OutOfMemoryException or
            StackOverflowException or
            AccessViolationException;
    }

    /// <summary>
    /// Stages a verified remote payload from a pending cloud command and hands off to the bootstrap
    /// coordinator. It stops every module under the update lease, rechecks storage readiness and
    /// the command window, stages the network payload, marks the remote state bootstrap_started,
    /// and launches the bootstrap. If staging did not complete, the finally starts the modules
    /// again.
    /// </summary>
    internal async Task StageRemoteAsync(
        VerifiedRemotePayload payload,
        CancellationToken token)
    {
        await operationGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var handoff = new LocalInstallerHandoff(paths);
            var scope = handoff.LoadRemoteScope() ?? throw new InvalidDataException();
            var saved = handoff.LoadRemoteState() ?? throw new InvalidDataException();
            // The payload must carry exactly the command and frame saved locally, and the saved
            // state must still be pending, so a command already started, cancelled or repaired is
            // not staged again.
            if (saved.Command != payload.State.Command ||
                LocalInstallerHandoff.Hash(saved.Frame) !=
                    LocalInstallerHandoff.Hash(payload.State.Frame) ||
                saved.Status != "pending")
            {
                throw new InvalidDataException();
            }

            var client = new RemoteUpdateClient(paths, scope);
            // The saved frame is verified again through the remote client; if the command differs
            // or its window does not allow applying now, this returns and leaves the state
            // pending.
            var command = await client.VerifyAsync(saved.Frame, token, false)
                .ConfigureAwait(false);
            if (command != saved.Command || !command.CanApply(timeProvider.GetUtcNow()))
            {
                return;
            }

            // The command was issued for a specific source release, so the active release must
            // still be that release.
            var active = releaseStateStore.LoadActive();
            if (active.Outcome != ReleaseActivationStateLoadOutcome.Loaded ||
                active.State.ReleaseId != command.PreviousReleaseId)
            {
                throw new InvalidDataException();
            }

            await using var lease = await runtime.AcquireUpdateLeaseAsync(token)
                .ConfigureAwait(false);
            // Modules are stopped before the readiness check, so the check sees the database with
            // no module using it.
            await lease.Current.StopAllAsync(token).ConfigureAwait(false);
            var staged = false;
            try
            {
                // Uses the maintenance tool shipped in the previous release's POS core module
                // folder to check that the database is at an update-ready point.
                var maintenanceExecutablePath = Path.Combine(
                    paths.ReleasesDirectory,
                    command.PreviousReleaseId,
                    "modules",
                    PosCoreModuleId,
                    "Prirelix.Edge.Backend.SqliteMaintenance.exe");
                if (!InstalledStorageMaintenance.IsUpdateReady(
                        maintenanceExecutablePath,
                        paths.PosEdgeDatabasePath) ||
                    !command.CanApply(timeProvider.GetUtcNow()))
                {
                    return;
                }

                await InitialReleaseStager.StageNetworkAsync(payload, paths, token)
                    .ConfigureAwait(false);
                // Once staging completes the modules are not restarted in the finally, even if the
                // window check below throws.
                staged = true;
                if (!command.CanApply(timeProvider.GetUtcNow()))
                {
                    // The window is checked again after staging, because staging takes time and
                    // the command may expire during it.
                    throw new InvalidDataException("edge.update.windowExpired");
                }

                // bootstrap_started is saved before the modules are marked stopped and the
                // bootstrap is launched, so a startup after a crash here verifies the command in
                // bootstrap mode and skips the window cleanup.
                handoff.SaveRemoteState(saved with
                {
                    Status = "bootstrap_started"
                });
                lease.MarkCurrentStopped();
                var coordinator = bootstrap?.Invoke()
                    ?? throw new InvalidOperationException();
                coordinator.ResumeOrLaunch(payload.BootstrapRequest(
                    BuildMetadataReader.Read(typeof(ProductionUpdateCoordinator).Assembly)
                        .ComponentVersion));
            }
            finally
            {
                if (!staged)
                {
                    // CancellationToken.None lets the modules restart even when the caller's token
                    // is what cancelled the staging.
                    await lease.Current.StartAllAsync(CancellationToken.None)
                        .ConfigureAwait(false);
                }
            }
        }
        finally
        {
            operationGate.Release();
        }
    }

    /// <summary>
    /// Best-effort report that a remote command ended in RepairRequired: it marks the saved remote
    /// state repair_required and sends a receipt with a five-second limit. It does nothing unless
    /// the binding has a remote command and the journal is at RepairRequired for the same
    /// operation, and every non-fatal error is swallowed.
    /// </summary>
    private async Task ReportRemoteRepairAsync(
        InstalledBundleEvidence binding,
        CancellationToken token)
    {
        var journal = journalStore.Load();
        if (binding.RemoteCommand is null ||
            journal.Outcome != UpdateJournalLoadOutcome.Loaded ||
            journal.Snapshot.OperationId != binding.OperationId ||
            journal.Snapshot.CurrentState != UpdateOperationState.RepairRequired)
        {
            return;
        }

        try
        {
            var store = new LocalInstallerHandoff(paths);
            var saved = store.LoadRemoteState()
                ?? throw new InvalidDataException();
            var scope = store.LoadRemoteScope()
                ?? throw new InvalidDataException();
            // The saved remote state must be for the same command and frame as the binding before
            // it is overwritten.
            if (saved.Command != binding.RemoteCommand.Command ||
                LocalInstallerHandoff.Hash(saved.Frame) !=
                    LocalInstallerHandoff.Hash(binding.RemoteCommand.Frame))
            {
                throw new InvalidDataException();
            }

            // The local status is saved before the receipt is sent, so a timeout or network error
            // still leaves repair_required on disk.
            store.SaveRemoteState(saved with { Status = "repair_required" });
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            // Only sending the receipt matters: the response is disposed at the end of the scope
            // without being read.
            using var receipt = await new RemoteUpdateClient(paths, scope)
                .ControlAsync(
                    new { type = "receipt", commandId = saved.Command.CommandId,
                        releaseId = saved.Command.TargetReleaseId,
                        status = "repair_required" },
                    timeout.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
        }
    }

    /// <summary>
    /// Finishes or cleans up remote staging that was interrupted before its operation reached the
    /// journal. It acts only on a pending or bootstrap_started remote state whose operation id is
    /// not yet in the journal and for which evidence or a handoff gives a matching cloud-command
    /// binding. An expired or not-ready pending command is cleaned up; otherwise the frame is
    /// verified and the network payload is staged again.
    /// </summary>
    private async Task ReconcileRemoteStagingAsync(CancellationToken token)
    {
        var handoff = new LocalInstallerHandoff(paths);
        var saved = handoff.LoadRemoteState();
        // A missing saved state, or any other status, needs no reconciliation.
        if (saved?.Status is not ("pending" or "bootstrap_started"))
        {
            return;
        }

        var evidenceLoad = evidenceStore.Load();
        var journal = journalStore.Load();
        var operationId = RemoteUpdateHostedService.OperationId(saved);
        if (journal.Outcome == UpdateJournalLoadOutcome.Corrupt)
        {
            throw new InvalidDataException();
        }

        // Once the journal has this operation, RecoverStartupAsync handles it through the
        // installed-bundle path instead.
        if (journal.Outcome == UpdateJournalLoadOutcome.Loaded &&
            journal.Snapshot.OperationId == operationId)
        {
            return;
        }

        InstalledBundleEvidence? binding = null;
        if (evidenceLoad.Outcome == UpdateOperationEvidenceLoadOutcome.Loaded &&
            evidenceLoad.Evidence.LocalBundle is { } evidenceBinding &&
            evidenceBinding.Origin == "signed-cloud-command-v1" &&
            evidenceBinding.OperationId == operationId)
        {
            // Evidence that records an attempt while the journal has no matching operation is
            // inconsistent, so startup fails instead of staging again.
            if (evidenceLoad.Evidence.Attempted)
            {
                throw new InvalidDataException();
            }

            binding = evidenceBinding;
        }
        else if (handoff.Exists)
        {
            // Without matching evidence, a handoff file for the same cloud-command operation can
            // still supply the binding.
            var local = handoff.Load(verificationProof);
            if (local.Origin == "signed-cloud-command-v1" && local.OperationId == operationId)
            {
                binding = local;
            }
        }

        if (binding is null)
        {
            return;
        }
        var active = releaseStateStore.LoadActive();
        var scope = handoff.LoadRemoteScope()
            ?? throw new InvalidDataException();
        // The active release, the saved command, the binding's source release and the bound
        // command and frame must all agree before anything is staged or deleted.
        if (active.Outcome != ReleaseActivationStateLoadOutcome.Loaded ||
            active.State.ReleaseId != saved.Command.PreviousReleaseId ||
            binding.SourceReleaseId != active.State.ReleaseId ||
            binding.RemoteCommand?.Command != saved.Command ||
            LocalInstallerHandoff.Hash(binding.RemoteCommand.Frame) !=
                LocalInstallerHandoff.Hash(saved.Frame))
        {
            throw new InvalidDataException();
        }

        var updateReady = InstalledStorageMaintenance.IsUpdateReady(
            Path.Combine(
                paths.ReleasesDirectory,
                binding.SourceReleaseId,
                "modules",
                PosCoreModuleId,
                "Prirelix.Edge.Backend.SqliteMaintenance.exe"),
            paths.PosEdgeDatabasePath);
        // A pending command whose window closed, or whose database is not update-ready, is
        // abandoned: the handoff for this operation is finished and its evidence deleted. The
        // remote state becomes cancelled only when the window closed; if only readiness failed, it
        // stays pending.
        if (saved.Status == "pending" &&
            (!saved.Command.CanApply(timeProvider.GetUtcNow()) || !updateReady))
        {
            if (handoff.Exists)
            {
                // The handoff file must belong to this operation before it is finished, so the
                // handoff of another operation is never removed here.
                if (handoff.Load(verificationProof).OperationId != operationId)
                {
                    throw new InvalidDataException();
                }

                handoff.Finish();
            }
            if (evidenceLoad.Outcome == UpdateOperationEvidenceLoadOutcome.Loaded &&
                evidenceLoad.Evidence.OperationId == operationId)
            {
                File.Delete(paths.UpdateOperationEvidencePath);
            }
            if (!saved.Command.CanApply(timeProvider.GetUtcNow()))
            {
                handoff.SaveRemoteState(saved with { Status = "cancelled" });
            }

            return;
        }

        var client = new RemoteUpdateClient(paths, scope);
        // The last argument is true for bootstrap_started, telling the client the command was
        // already accepted and the bootstrap is under way.
        var command = await client.VerifyAsync(
            saved.Frame,
            token,
            saved.Status == "bootstrap_started").ConfigureAwait(false);
        if (command != saved.Command)
        {
            throw new InvalidDataException();
        }

        var payload = await VerifiedRemotePayload
            .OpenAsync(paths, token).ConfigureAwait(false);
        await InitialReleaseStager.StageNetworkAsync(payload, paths, token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Decides whether an installed cloud-command bundle may be resumed in this process. It returns
    /// true when this build is the command's release, returns false after closing the operation
    /// when the window expired before the bootstrap began, and throws
    /// BootstrapUpdateHandoffException after launching the bootstrap when the command targets a
    /// newer version.
    /// </summary>
    private async Task<bool> VerifyRemoteRecoveryAsync(
        InstalledBundleEvidence binding,
        CancellationToken token)
    {
        var handoff = new LocalInstallerHandoff(paths);
        var scope = handoff.LoadRemoteScope()
            ?? throw new InvalidDataException();
        var saved = handoff.LoadRemoteState()
            ?? throw new InvalidDataException();
        var bound = binding.RemoteCommand
            ?? throw new InvalidDataException();
        // Scope, saved state and binding must name the same deployment, node device, command and
        // frame.
        if (scope.DeploymentId != bound.Command.DeploymentId ||
            scope.NodeDeviceId != bound.Command.NodeDeviceId ||
            saved.Command != bound.Command ||
            LocalInstallerHandoff.Hash(saved.Frame) !=
                LocalInstallerHandoff.Hash(bound.Frame))
        {
            throw new InvalidDataException();
        }

        var bootstrapStarted = saved.Status == "bootstrap_started";
        // The window is enforced only before the bootstrap starts; once bootstrap_started is
        // saved, an expired window does not cancel the operation.
        if (!bootstrapStarted && !bound.Command.CanApply(timeProvider.GetUtcNow()))
        {
            // The operation is journaled Failed, then the handoff is finished, then the remote
            // state is marked cancelled; RecoverInstalledBundleAsync turns the false result into a
            // Failed success.
            Append(binding.OperationId, UpdateOperationState.Failed);
            handoff.Finish();
            handoff.SaveRemoteState(saved with { Status = "cancelled" });
            return false;
        }

        var command = await new RemoteUpdateClient(paths, scope).VerifyAsync(
            bound.Frame,
            token,
            bootstrapStarted).ConfigureAwait(false);
        // The verified command must still name the binding's source and target releases.
        if (command != bound.Command ||
            command.PreviousReleaseId != binding.SourceReleaseId ||
            command.TargetReleaseId != binding.TargetReleaseId)
        {
            throw new InvalidDataException();
        }

        var build = BuildMetadataReader.Read(typeof(ProductionUpdateCoordinator).Assembly);
        // The same version with a different source commit is refused, so only the exact build
        // named by the command resumes in process.
        if (build.ComponentVersion == command.ReleaseVersion)
        {
            if (build.SourceCommit != command.SourceCommit)
            {
                throw new InvalidDataException("edge.update.sourceCommitMismatch");
            }
            return true;
        }

        // A different version is accepted only if the command's version is newer than this build;
        // an older or equal-but-different one throws.
        if (!RemoteUpdateHostedService.NewerVersion(
                command.ReleaseVersion,
                build.ComponentVersion))
        {
            throw new InvalidDataException();
        }

        var payload = await VerifiedRemotePayload.OpenAsync(paths, token)
            .ConfigureAwait(false);
        // Saved before the bootstrap is launched, so a later startup treats the command as already
        // started.
        handoff.SaveRemoteState(saved with
        {
            Status = "bootstrap_started"
        });
        var coordinator = bootstrap?.Invoke()
            ?? throw new InvalidOperationException();
        coordinator.ResumeOrLaunch(payload.BootstrapRequest(
            build.ComponentVersion));
        // Ends this startup by unwinding through RecoverInstalledBundleAsync and
        // RecoverStartupAsync, whose catches let this exception type pass.
        throw new BootstrapUpdateHandoffException();
    }
}
