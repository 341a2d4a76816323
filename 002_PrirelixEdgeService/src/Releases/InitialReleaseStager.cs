/*
 * Builds a release from the install directory or from a verified remote payload and stores it as a
 * committed release. On first run it writes the release and saves it as active. On later runs,
 * when paths are given, it stages the reinstalled content as an update. For each install or update
 * it checks the artifact digests and the local handoff proof, inspects the storages and works out
 * a migration policy. It then records a binding through LocalInstallerHandoff, the operation
 * evidence store and the update journal. Each staging directory is either committed or aborted,
 * and temporary content directories are deleted in finally blocks.
 */
using System.Security.Cryptography;
using Prirelix.Edge.Contracts.Releases;

namespace Prirelix.Edge.Service.Releases;

/// <summary>
/// Stages the initial release from the installed release content, and stages later
/// installed or remotely delivered releases into the release store.
/// </summary>
internal static class InitialReleaseStager
{
    /// <summary>
    /// Entry point for install-time staging. workingDirectory holds the temporary generated
    /// content, and paths turns on the handoff and update bookkeeping. When paths is null, only the
    /// initial release is staged and activated.
    /// </summary>
    internal static async Task StageAsync(
        string installDirectory,
        Prirelix.Edge.Contracts.Runtime.BuildMetadata buildMetadata,
        ReleaseStore releaseStore,
        ReleaseStateStore releaseStateStore,
        string workingDirectory,
        CancellationToken cancellationToken,
        IMigrationInfoReader? migrationInfoReader = null,
        Prirelix.Edge.Service.Hosting.MachineDataPaths? paths = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installDirectory);
        ArgumentNullException.ThrowIfNull(buildMetadata);
        ArgumentNullException.ThrowIfNull(releaseStore);
        ArgumentNullException.ThrowIfNull(releaseStateStore);
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        // Any outcome other than NotFound means an active-state record exists, so the initial
        // release is not staged again. With paths, the installed content is treated as a possible
        // update, and a non-Loaded outcome then fails in StageInstalledUpdateAsync. Without paths,
        // the call does nothing.
        if (releaseStateStore.LoadActive().Outcome != ReleaseActivationStateLoadOutcome.NotFound)
        {
            if (paths is not null)
            {
                await StageInstalledUpdateAsync(installDirectory, buildMetadata, releaseStore, releaseStateStore, workingDirectory, paths, cancellationToken, migrationInfoReader).ConfigureAwait(false);
            }
            return;
        }
        // Each call gets its own scratch directory. The "N" format gives 32 hex digits without
        // hyphens, so repeated or overlapping calls never share generated content.
        string releaseContentDirectory = Path.Combine(workingDirectory, "initial-release-" + Guid.CreateVersion7().ToString("N"));
        try
        {
            InitialReleaseManifestGenerator.Generate(installDirectory, releaseContentDirectory, buildMetadata, migrationInfoReader);
            // The manifest is verified against its sidecar digest before anything else reads it,
            // and the module set is then checked against that verified manifest.
            VerifiedInitialManifest verifiedManifest = ReadVerifiedManifest(releaseContentDirectory);
            ReleaseManifestDocumentV1 manifestDocument = verifiedManifest.Document;
            byte[] moduleSetBytes = ReadModuleSetBytes(releaseContentDirectory);
            ReleaseContractValidator.Validate(ReleaseContractJson.DeserializeModuleSet(moduleSetBytes), manifestDocument.Manifest);
            string releaseId = manifestDocument.Manifest.ReleaseId;
            string stagingDirectory = releaseStore.BeginStaging(releaseId);
            try
            {
                // Artifacts are extracted and digest-checked first. The manifest, its digest
                // sidecar and the module set are written afterwards, so the staging directory only
                // gets those files once every artifact has passed.
                await ExtractArtifactsAsync(releaseContentDirectory, manifestDocument.Manifest, stagingDirectory, cancellationToken).ConfigureAwait(false);
                await File.WriteAllBytesAsync(Path.Combine(stagingDirectory, "release-manifest.json"), manifestDocument.RawUtf8Json.ToArray(), cancellationToken).ConfigureAwait(false);
                // The sidecar gets the same trimmed digest that ReadVerifiedManifest checked, not
                // the raw sidecar text.
                await File.WriteAllTextAsync(Path.Combine(stagingDirectory, "release-manifest.json.sha256"), verifiedManifest.Digest, cancellationToken).ConfigureAwait(false);
                await File.WriteAllBytesAsync(Path.Combine(stagingDirectory, "windows-module-set.json"), moduleSetBytes, cancellationToken).ConfigureAwait(false);
                releaseStore.CommitStaging(releaseId, stagingDirectory);
            }
            catch
            {
                // Any failure between BeginStaging and CommitStaging aborts the partial staging
                // directory before the exception propagates.
                releaseStore.AbortStaging(stagingDirectory);
                throw;
            }
            // The active state is saved only after CommitStaging succeeds. The timestamp is cut to
            // whole seconds, for example 10:15:42.731 becomes 10:15:42.
            releaseStateStore.SaveActive(new ReleaseActivationState(releaseId, TruncateToWholeSecond(DateTimeOffset.UtcNow)));
            if (paths is not null)
            {
                string releaseDirectory = ReleaseDirectory(releaseStore, releaseId);
                // For the initial release, source and target are the same release ID. There are no
                // storage inspections and no source catalog, and the manifest's own migration
                // policy is recorded.
                var evidence = CreateBinding(paths, "initial_" + Guid.CreateVersion7().ToString("N"), releaseId, releaseId, releaseDirectory, manifestDocument.Manifest, [], null, manifestDocument.Manifest.MigrationPolicy);
                var handoff = new Updates.LocalInstallerHandoff(paths);
                handoff.Save(evidence, new DpapiStagedReleaseVerificationProof());
                handoff.RememberActive(evidence, new DpapiStagedReleaseVerificationProof());
                handoff.Finish();
            }
        }
        finally { TryDeleteDirectory(releaseContentDirectory); }
    }
    /// <summary>
    /// Requires a Loaded active release. Content that matches it exactly ends in no change.
    /// Otherwise the new release is committed and the operation is recorded as Staged.
    /// </summary>
    private static async Task StageInstalledUpdateAsync(string install, Prirelix.Edge.Contracts.Runtime.BuildMetadata metadata, ReleaseStore releases, ReleaseStateStore state, string work, Prirelix.Edge.Service.Hosting.MachineDataPaths paths, CancellationToken token, IMigrationInfoReader? reader)
    {
        ReleaseActivationStateLoadResult active = state.LoadActive();
        if (active.Outcome != ReleaseActivationStateLoadOutcome.Loaded || active.State is null) { throw new InvalidDataException("edge.update.activeReleaseUnavailable"); }
        string source = ReleaseDirectory(releases, active.State.ReleaseId);
        string content = Path.Combine(work, "installed-release-" + Guid.CreateVersion7().ToString("N"));
        string? staging = null;
        try
        {
            // The installed content is generated and verified the same way as for the initial
            // release, then extracted into a staging directory named for the manifest's release
            // ID.
            InitialReleaseManifestGenerator.Generate(install, content, metadata, reader); var verified = ReadVerifiedManifest(content);
            var manifest = verified.Document.Manifest; var modules = ReadModuleSetBytes(content); staging = releases.BeginStaging(manifest.ReleaseId);
            // The content maps leave out the four metadata files, so only the extracted payload is
            // compared with the active release.
            await ExtractArtifactsAsync(content, manifest, staging, token).ConfigureAwait(false); var files = ContentFiles(staging); var oldFiles = ContentFiles(source); bool layoutMatches = LayoutMatches(source, modules);
            // Same module layout, same file count and the same digest for each path means the
            // reinstall carries nothing new. Staging is aborted, and the variable is set to null
            // so the finally block does not abort it a second time.
            if (layoutMatches && files.Count == oldFiles.Count && files.All(p => oldFiles.TryGetValue(p.Key, out string? old) && old == p.Value)) { releases.AbortStaging(staging); staging = null; return; }
            // A corrupt journal, or a journal whose current operation is not terminal, blocks a
            // new operation, so two updates never overlap.
            var journal = new Prirelix.Edge.Service.Updates.UpdateJournalStore(paths.UpdateJournalPath); var load = journal.Load(); if (load.Outcome == Prirelix.Edge.Service.Updates.UpdateJournalLoadOutcome.Corrupt || load.Outcome == Prirelix.Edge.Service.Updates.UpdateJournalLoadOutcome.Loaded && !Prirelix.Edge.Service.Updates.UpdateOperationStateTransitions.IsTerminal(load.Snapshot!.CurrentState)) { throw new InvalidDataException("edge.update.operationConflict"); }
            var handoff = new Prirelix.Edge.Service.Updates.LocalInstallerHandoff(paths); var proof = new DpapiStagedReleaseVerificationProof(); var previous = handoff.LoadRelease(active.State.ReleaseId, proof);
            // A stored binding for the active release must name this machine's data root
            // (case-insensitive). Its files, module set and manifest must still match on disk, or
            // the update stops with a drift error.
            if (previous is not null) { if (!string.Equals(previous.DataRoot, paths.RootDirectory, StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("edge.update.localHandoffUntrusted"); } VerifyFiles(source, previous.Files); if (Updates.InstalledStorageTargets.Hash(Path.Combine(source, "windows-module-set.json")) != previous.ModuleSetSHA256 || Updates.InstalledStorageTargets.Hash(Path.Combine(source, "release-manifest.json")) != previous.ManifestSHA256) { throw new InvalidDataException("edge.update.localArtifactDrift"); } }
            Prirelix.Edge.Service.Updates.LocalInstallerHandoff.VerifyProtectedPayloadTree(staging);
            // The lease covers the staged payload for the rest of the method. It is disposed
            // explicitly just before CommitStaging, and the using declaration covers early exits.
            using var lease = new Prirelix.Edge.Service.Updates.InstalledPayloadReadLease(staging, files);
            var catalog = ReadCatalogs(staging, manifest); var inspected = new List<Prirelix.Edge.Service.Updates.StorageInspection>();
            var maintenance = new Prirelix.Edge.Service.Updates.InstalledStorageMaintenance();
            // Every storage target must have exactly one catalog entry with its StorageId, because
            // Single throws on none or several. Each inspection is checked against that entry
            // before it is kept.
            foreach (var owner in Prirelix.Edge.Service.Updates.InstalledStorageTargets.Create(paths, staging, manifest)) { var inspection = maintenance.Inspect(owner.MaintenancePath, owner.DatabasePath, owner.StorageId); Prirelix.Edge.Service.Updates.InstalledStorageTargets.Verify(inspection, owner, catalog.Single(s => s.StorageId == owner.StorageId), false); inspected.Add(inspection); }
            // The layout counts as known only when the module layout matches, a previous binding
            // exists and both releases have the same sorted set of content paths. The result
            // decides MigrationPolicy, and the manifest is rewritten with that policy.
            string policy = MigrationPolicy(previous?.TargetStorages, catalog, inspected, layoutMatches && previous is not null && previous.Files.Keys.Order(StringComparer.Ordinal).SequenceEqual(files.Keys.Order(StringComparer.Ordinal))); manifest = manifest with { MigrationPolicy = policy };
            byte[] manifestBytes = ReleaseContractJson.SerializeManifest(manifest); string manifestSha = Prirelix.Edge.Service.Updates.LocalInstallerHandoff.Hash(manifestBytes);
            // The manifest is re-serialized because its policy changed. Its new hash goes into the
            // sidecar and, with the module-set hash, into the protected verification file.
            File.WriteAllBytes(Path.Combine(staging, "release-manifest.json"), manifestBytes); File.WriteAllText(Path.Combine(staging, "release-manifest.json.sha256"), manifestSha); File.WriteAllBytes(Path.Combine(staging, "windows-module-set.json"), modules); File.WriteAllBytes(Path.Combine(staging, "release-verification.dpapi"), proof.Protect(manifest.ReleaseId, manifestSha, Prirelix.Edge.Service.Updates.LocalInstallerHandoff.Hash(modules)));
            // CreateBinding hashes the files just written, so it must run after them. Staging is
            // set to null right after CommitStaging so the finally block never aborts a committed
            // release. The handoff is saved only after the commit.
            string operation = "installer_" + Guid.CreateVersion7().ToString("N"); var evidence = CreateBinding(paths, operation, active.State.ReleaseId, manifest.ReleaseId, staging, manifest, inspected, previous?.TargetStorages, policy); lease.Dispose(); releases.CommitStaging(manifest.ReleaseId, staging); staging = null; handoff.Save(evidence, proof);
            // "forward-only" and "restore-required" both map to ForwardOnly, and every other
            // policy maps to Reversible. The journal entry marking the operation Staged is
            // appended last.
            new Prirelix.Edge.Service.Updates.UpdateOperationEvidenceStore(paths.UpdateOperationEvidencePath).Save(new Prirelix.Edge.Service.Updates.UpdateOperationEvidence(operation, active.State.ReleaseId, manifest.ReleaseId, policy is "forward-only" or "restore-required" ? Prirelix.Edge.Service.Updates.UpdateMigrationClass.ForwardOnly : Prirelix.Edge.Service.Updates.UpdateMigrationClass.Reversible, evidence, null)); journal.Append(operation, Prirelix.Edge.Service.Updates.UpdateOperationState.Staged, DateTimeOffset.UtcNow);
        }
        finally { if (staging is not null) { releases.AbortStaging(staging); } TryDeleteDirectory(content); }
    }
    /// <summary>
    /// Stages a verified remote payload for a command. The command must name the current active
    /// release as its previous release, and that release must have a stored binding.
    /// </summary>
    internal static async Task StageNetworkAsync(Prirelix.Edge.Service.Updates.VerifiedRemotePayload payload, Prirelix.Edge.Service.Hosting.MachineDataPaths paths, CancellationToken token)
    {
        var releases = new ReleaseStore(paths.ReleasesDirectory); var state = new ReleaseStateStore(paths.ActiveReleaseStatePath, paths.PreviousReleaseStatePath); var active = state.LoadActive(); var command = payload.State.Command;
        // If the active release has changed since the command was issued, the payload is refused
        // rather than applied to a different base.
        if (active.Outcome != ReleaseActivationStateLoadOutcome.Loaded || active.State!.ReleaseId != command.PreviousReleaseId) { throw new InvalidDataException("edge.update.sourceChanged"); }
        var journal = new Prirelix.Edge.Service.Updates.UpdateJournalStore(paths.UpdateJournalPath); var load = journal.Load(); if (load.Outcome == Prirelix.Edge.Service.Updates.UpdateJournalLoadOutcome.Corrupt || load.Outcome == Prirelix.Edge.Service.Updates.UpdateJournalLoadOutcome.Loaded && !Prirelix.Edge.Service.Updates.UpdateOperationStateTransitions.IsTerminal(load.Snapshot!.CurrentState)) { throw new InvalidDataException("edge.update.operationConflict"); }
        // Unlike the installer path, a remote update fails when the active release has no stored
        // binding, because the source catalog and file list come from it.
        var handoff = new Prirelix.Edge.Service.Updates.LocalInstallerHandoff(paths); var proof = new DpapiStagedReleaseVerificationProof(); var previous = handoff.LoadRelease(active.State.ReleaseId, proof) ?? throw new InvalidDataException("edge.update.activeProofUnavailable");
        string source = ReleaseDirectory(releases, active.State.ReleaseId); VerifyFiles(source, previous.Files); bool exists = releases.TryGetReleaseDirectory(command.TargetReleaseId, out string existing);
        // If the target release already exists, a separate reconciliation directory is used so the
        // committed release is never overwritten. The evidence built there is then compared with
        // the existing release.
        string staging = exists ? releases.BeginReconciliationStaging() : releases.BeginStaging(command.TargetReleaseId);
        try
        {
            await ExtractArtifactsAsync(payload.ReleaseDirectory, payload.Manifest, staging, token).ConfigureAwait(false); Prirelix.Edge.Service.Updates.LocalInstallerHandoff.VerifyProtectedPayloadTree(staging);
            var catalog = ReadCatalogs(staging, payload.Manifest); var owners = Prirelix.Edge.Service.Updates.InstalledStorageTargets.Create(paths, staging, payload.Manifest); var maintenance = new Prirelix.Edge.Service.Updates.InstalledStorageMaintenance(); List<Prirelix.Edge.Service.Updates.StorageInspection> states = [];
            foreach (var owner in owners) { var inspection = maintenance.Inspect(owner.MaintenancePath, owner.DatabasePath, owner.StorageId); Prirelix.Edge.Service.Updates.InstalledStorageTargets.Verify(inspection, owner, catalog.Single(s => s.StorageId == owner.StorageId), false); states.Add(inspection); }
            // The layoutKnown flag here checks the module layout only. The installer path also
            // requires matching content paths.
            string policy = MigrationPolicy(previous.TargetStorages, catalog, states, LayoutMatches(source, payload.ModuleSet)); var manifest = payload.Manifest with { MigrationPolicy = policy };
            byte[] manifestBytes = ReleaseContractJson.SerializeManifest(manifest); string manifestSha = Prirelix.Edge.Service.Updates.LocalInstallerHandoff.Hash(manifestBytes);
            File.WriteAllBytes(Path.Combine(staging, "release-manifest.json"), manifestBytes); File.WriteAllText(Path.Combine(staging, "release-manifest.json.sha256"), manifestSha); File.WriteAllBytes(Path.Combine(staging, "windows-module-set.json"), payload.ModuleSet); File.WriteAllBytes(Path.Combine(staging, "release-verification.dpapi"), proof.Protect(manifest.ReleaseId, manifestSha, Prirelix.Edge.Service.Updates.LocalInstallerHandoff.Hash(payload.ModuleSet)));
            // The operation ID is the command ID with hyphens removed, for example "ab-12" becomes
            // "remote_ab12". The evidence is marked with the signed-command origin and a staged
            // status.
            string operation = "remote_" + command.CommandId.Replace("-", "", StringComparison.Ordinal); var evidence = CreateBinding(paths, operation, active.State.ReleaseId, manifest.ReleaseId, staging, manifest, states, previous.TargetStorages, policy) with { Origin = "signed-cloud-command-v1", RemoteCommand = payload.State with { Status = "staged" } };
            // An existing target must match the new evidence in files, manifest hash and
            // module-set hash, and its protected verification file must verify. If it does, the
            // scratch copy is discarded and the existing release is reused.
            if (exists) { VerifyFiles(existing, evidence.Files); if (Prirelix.Edge.Service.Updates.InstalledStorageTargets.Hash(Path.Combine(existing, "release-manifest.json")) != evidence.ManifestSHA256 || Prirelix.Edge.Service.Updates.InstalledStorageTargets.Hash(Path.Combine(existing, "windows-module-set.json")) != evidence.ModuleSetSHA256 || !proof.Verify(File.ReadAllBytes(Path.Combine(existing, "release-verification.dpapi")), evidence.TargetReleaseId, evidence.ManifestSHA256, evidence.ModuleSetSHA256)) { throw new InvalidDataException("edge.update.localArtifactDrift"); } releases.AbortStaging(staging); }
            else { releases.CommitStaging(manifest.ReleaseId, staging); }
            // An empty string marks staging as already committed or aborted, so the finally block
            // skips it. Only an exception thrown earlier leaves it set for cleanup.
            staging = ""; handoff.Save(evidence, proof);
            new Prirelix.Edge.Service.Updates.UpdateOperationEvidenceStore(paths.UpdateOperationEvidencePath).Save(new Prirelix.Edge.Service.Updates.UpdateOperationEvidence(operation, active.State.ReleaseId, manifest.ReleaseId, policy is "forward-only" or "restore-required" ? Prirelix.Edge.Service.Updates.UpdateMigrationClass.ForwardOnly : Prirelix.Edge.Service.Updates.UpdateMigrationClass.Reversible, evidence, null));
            journal.Append(operation, Prirelix.Edge.Service.Updates.UpdateOperationState.Staged, DateTimeOffset.UtcNow);
        }
        finally { if (staging.Length != 0) { releases.AbortStaging(staging); } }
    }
    /// <summary>
    /// Maps each payload file's relative path, with backslashes turned into '/', to its hash. For
    /// example "pos-edge\bin\a.dll" becomes "pos-edge/bin/a.dll". The four metadata files are
    /// excluded only at the top level, by exact ordinal match.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> ContentFiles(string directory) => Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
        .Where(path => !new[] { "release-manifest.json", "release-manifest.json.sha256", "windows-module-set.json", "release-verification.dpapi" }.Contains(Path.GetRelativePath(directory, path), StringComparer.Ordinal))
        .Order(StringComparer.Ordinal).ToDictionary(path => Path.GetRelativePath(directory, path).Replace('\\', '/'), Prirelix.Edge.Service.Updates.InstalledStorageTargets.Hash, StringComparer.Ordinal);
    /// <summary>
    /// Passes only when both maps have the same count and every actual path has an equal hash in
    /// expected, which together means the two maps are identical.
    /// </summary>
    internal static void VerifyFiles(string directory, IReadOnlyDictionary<string, string> expected) { var actual = ContentFiles(directory); if (actual.Count != expected.Count || actual.Any(p => !expected.TryGetValue(p.Key, out string? value) || value != p.Value)) { throw new InvalidDataException("edge.update.localArtifactDrift"); } }
    /// <summary>
    /// Collects migration catalogs for the "pos-edge" and "windows-printers" artifacts only. Each
    /// one is read from migration-info.json inside the component's extract path, and each component
    /// must match exactly one layout candidate.
    /// </summary>
    internal static IReadOnlyList<BinaryStorageMigrationInfo> ReadCatalogs(string directory, ReleaseManifestV1 manifest)
    {
        var result = new List<BinaryStorageMigrationInfo>();
        foreach (var artifact in manifest.Artifacts.Where(a => a.Component is "pos-edge" or "windows-printers"))
        {
            var component = InitialReleaseLayout.Candidates.Single(c => c.Component == artifact.Component);
            result.AddRange(BinaryMigrationInfoReader.Parse(File.ReadAllText(Path.Combine(directory, component.ExtractRelativePath.Replace('/', Path.DirectorySeparatorChar), "migration-info.json"))));
        }
        return result;
    }
    /// <summary>
    /// Hashes the manifest and module set already present in the directory and lists its content
    /// files and catalogs, so those files must exist before this is called.
    /// </summary>
    private static Prirelix.Edge.Service.Updates.InstalledBundleEvidence CreateBinding(Prirelix.Edge.Service.Hosting.MachineDataPaths paths, string operation, string source, string target, string directory, ReleaseManifestV1 manifest, IReadOnlyList<Prirelix.Edge.Service.Updates.StorageInspection> states, IReadOnlyList<BinaryStorageMigrationInfo>? sourceCatalog, string? policy) => new(
        "local-installed-bundle-v1", paths.RootDirectory, operation, source, target,
        Prirelix.Edge.Service.Updates.InstalledStorageTargets.Hash(Path.Combine(directory, "release-manifest.json")), Prirelix.Edge.Service.Updates.InstalledStorageTargets.Hash(Path.Combine(directory, "windows-module-set.json")), ContentFiles(directory), ReadCatalogs(directory, manifest), sourceCatalog, states, policy);
    private static string ReleaseDirectory(ReleaseStore releases, string id) => releases.TryGetReleaseDirectory(id, out string directory) ? directory : throw new InvalidDataException("edge.update.releaseMissing");
    /// <summary>
    /// Returns false when the source has no module set. Otherwise both sets are sorted by Id and
    /// reduced to the listed fields, so module order and other fields do not affect the comparison.
    /// </summary>
    private static bool LayoutMatches(string sourceDirectory, byte[] targetBytes)
    {
        string modules = Path.Combine(sourceDirectory, "windows-module-set.json"); if (!File.Exists(modules)) { return false; }
        string Normalize(WindowsModuleSetV1 set) => System.Text.Json.JsonSerializer.Serialize(set.Modules.OrderBy(m => m.Id, StringComparer.Ordinal).Select(m => new { m.Id, m.Required, m.Entrypoint, m.WorkingDirectory, m.Health, m.Shutdown, m.Restart, m.Dependencies, m.Arguments }));
        return Normalize(ReleaseContractJson.DeserializeModuleSet(File.ReadAllBytes(modules))) == Normalize(ReleaseContractJson.DeserializeModuleSet(targetBytes));
    }
    /// <summary>
    /// Returns "none", "forward-only" or "restore-required". "forward-only" is chosen whenever the
    /// layout is unknown, the catalogs cannot be paired or a present storage uses another engine or
    /// marker format.
    /// </summary>
    internal static string MigrationPolicy(IReadOnlyList<BinaryStorageMigrationInfo>? sources, IReadOnlyList<BinaryStorageMigrationInfo> targets, IReadOnlyList<Prirelix.Edge.Service.Updates.StorageInspection> states, bool layoutKnown)
    {
        // No target catalogs means no storage to migrate.
        if (targets.Count == 0) { return "none"; }
        if (!layoutKnown || sources is null || sources.Count != targets.Count || states.Any(s => s.Present && (s.State!.MigrationEngine != "goose-provider-v1" || s.State.MarkerFormat != "mh-pos-db-migrations-v1"))) { return "forward-only"; }
        string policy = "none";
        foreach (var target in targets)
        {
            // Each target needs a source with the same StorageId, engine and marker format.
            // SingleOrDefault throws if the ID appears more than once.
            var source = sources.SingleOrDefault(s => s.StorageId == target.StorageId); if (source is null || source.MigrationEngine != target.MigrationEngine || source.MarkerFormat != target.MarkerFormat) { return "forward-only"; }
            // Every source migration must still appear in the target with the same version,
            // checksum and policy. A rewritten or dropped migration is treated as catalog drift,
            // not as a policy choice.
            if (source.Migrations.Any(a => !target.Migrations.Any(b => a.Version == b.Version && a.Checksum == b.Checksum && a.Policy == b.Policy))) { throw new InvalidDataException("edge.update.catalogDrift"); }
            // Only migrations after the source's maximum are checked. For example, with source
            // MaxVersion 3 and five target migrations, Skip(3) examines the fourth and fifth. The
            // checked cast throws if MaxVersion exceeds the int range.
            if (target.MaxVersion > source.MaxVersion) { if (target.Migrations.Skip(checked((int)source.MaxVersion)).Any(m => m.Policy is "forward-only")) { return "forward-only"; } policy = "restore-required"; }
        }
        return policy;
    }
    /// <summary>
    /// Extracts each manifest artifact into its component's directory under staging, after checking
    /// its digest.
    /// </summary>
    private static async Task ExtractArtifactsAsync(
        string releaseContentDirectory,
        ReleaseManifestV1 manifest,
        string stagingDirectory,
        CancellationToken cancellationToken)
    {
        var extractor = new ArtifactArchiveExtractor();
        // Components are keyed by ordinal name, and ToDictionary throws if a candidate name is
        // duplicated.
        var componentsByName = InitialReleaseLayout.Candidates
            .ToDictionary(component => component.Component, StringComparer.Ordinal);
        foreach (var artifact in manifest.Artifacts)
        {
            // An artifact for a component outside the layout is rejected before any file is read.
            if (!componentsByName.TryGetValue(artifact.Component, out var component))
            {
                throw new InitialReleaseStagingException(
                    InitialReleaseStagingFailureReason.UnknownComponent);
            }
            string artifactPath = ResolveArtifactPath(releaseContentDirectory, artifact, component);
            // The digest is checked before extraction, so a tampered archive is never unpacked
            // into staging.
            await VerifyArtifactDigestAsync(artifactPath, artifact.Sha256, cancellationToken).ConfigureAwait(false);
            string stagingComponentDirectory = Path.Combine(stagingDirectory, component.ExtractRelativePath.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(stagingComponentDirectory);
            await extractor.ExtractAsync(artifact, artifactPath, stagingComponentDirectory, cancellationToken).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Both the manifest and its digest sidecar must exist. The sidecar text is trimmed, so a
    /// trailing newline does not break verification.
    /// </summary>
    private static VerifiedInitialManifest ReadVerifiedManifest(string releaseContentDirectory)
    {
        string manifestPath = Path.Combine(releaseContentDirectory, "release-manifest.json");
        string digestSidecarPath = Path.Combine(releaseContentDirectory, "release-manifest.json.sha256");
        if (!File.Exists(manifestPath) || !File.Exists(digestSidecarPath))
        {
            throw new InitialReleaseStagingException(InitialReleaseStagingFailureReason.ManifestNotFound);
        }
        byte[] manifestBytes = File.ReadAllBytes(manifestPath);
        string digest = File.ReadAllText(digestSidecarPath).Trim();
        // Verification uses the trusted local bundle signature policy. The verified document and
        // the digest are returned together.
        var verifier = new ReleaseManifestVerifier(new TrustedLocalBundleSignaturePolicy());
        return new VerifiedInitialManifest(verifier.Verify(manifestBytes, digest), digest);
    }
    private static byte[] ReadModuleSetBytes(string releaseContentDirectory)
    {
        string path = Path.Combine(releaseContentDirectory, "windows-module-set.json");
        if (!File.Exists(path)) { throw new InitialReleaseStagingException(InitialReleaseStagingFailureReason.ModuleSetNotFound); }
        return File.ReadAllBytes(path);
    }
    /// <summary>
    /// The artifact URI must be exactly "local-artifact:" plus the component's zip name. The file
    /// path itself is always artifacts/&lt;zip name&gt; under the content directory and is never
    /// taken from the URI.
    /// </summary>
    private static string ResolveArtifactPath(
        string releaseContentDirectory,
        ReleaseArtifactV1 artifact,
        InitialReleaseComponent component)
    {
        string expectedUri = "local-artifact:" + component.ZipFileName;
        if (!string.Equals(artifact.Uri, expectedUri, StringComparison.Ordinal))
        {
            throw new InitialReleaseStagingException(
                InitialReleaseStagingFailureReason.UnexpectedArtifactUri);
        }

        string artifactPath = Path.GetFullPath(Path.Combine(
            releaseContentDirectory, "artifacts", component.ZipFileName));
        if (!File.Exists(artifactPath))
        {
            throw new InitialReleaseStagingException(InitialReleaseStagingFailureReason.ArtifactNotFound);
        }
        return artifactPath;
    }
    private static async Task VerifyArtifactDigestAsync(
        string artifactPath,
        string expectedSha256,
        CancellationToken cancellationToken)
    {
        byte[] expected;
        try
        {
            // A digest that is not valid hex, such as one with an odd length, is reported as a
            // digest mismatch instead of a format error.
            expected = Convert.FromHexString(expectedSha256);
        }
        catch (FormatException)
        {
            throw new InitialReleaseStagingException(InitialReleaseStagingFailureReason.ArtifactDigestMismatch);
        }
        await using var stream = new FileStream(
            artifactPath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 81920, useAsync: true);
        byte[] actual = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // FixedTimeEquals returns false for inputs of different lengths, so a digest that decodes
        // to the wrong byte count also fails as a mismatch.
        if (!CryptographicOperations.FixedTimeEquals(actual, expected))
        {
            throw new InitialReleaseStagingException(InitialReleaseStagingFailureReason.ArtifactDigestMismatch);
        }
    }
    /// <summary>
    /// Builds the value from its calendar fields with a zero offset, which drops the fraction of a
    /// second. The callers pass UTC values.
    /// </summary>
    private static DateTimeOffset TruncateToWholeSecond(DateTimeOffset value) => new(
        value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second, TimeSpan.Zero);
    /// <summary>
    /// Cleanup runs in finally blocks, so a non-fatal deletion error is swallowed to avoid hiding
    /// the method's own result or exception.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) { Directory.Delete(path, recursive: true); } }
        catch (Exception exception) when (!IsFatal(exception)) { }
    }
    /// <summary>
    /// Only these three exception types are let through TryDeleteDirectory.
    /// </summary>
    private static bool IsFatal(Exception exception)
    {
        return exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
    }
    /// <summary>
    /// Keeps the digest that was checked together with the document, so the same digest is later
    /// written to the staged sidecar.
    /// </summary>
    private sealed record VerifiedInitialManifest(ReleaseManifestDocumentV1 Document, string Digest);
}
