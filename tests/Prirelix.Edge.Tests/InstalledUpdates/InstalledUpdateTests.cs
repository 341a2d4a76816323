/*
 * Drives update apply, stage-and-apply, rollback and startup recovery through
 * ProductionUpdateCoordinator, on a temporary data root provisioned in the constructor. Releases A
 * and B are staged there with a plain-text proof, and A is made active. A small shell script
 * copies the database in place of the backup tool, so these tests need a Unix shell and file
 * modes. The readyRelease field is the state the fakes share: readiness holds only while the
 * active release equals it, which decides whether an apply commits or rolls back. Results are read
 * back from the update journal's state sequence and from the active and previous release records.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Prirelix.Edge.Contracts.Control;
using Prirelix.Edge.Contracts.Diagnostics;
using Prirelix.Edge.Contracts.Releases;
using Prirelix.Edge.Contracts.Runtime;
using Prirelix.Edge.Service.ControlPipe;
using Prirelix.Edge.Service.Diagnostics;
using Prirelix.Edge.Service.Hosting;
using Prirelix.Edge.Service.Releases;
using Prirelix.Edge.Service.Supervision;
using Prirelix.Edge.Service.Supervision.Orchestration;
using Prirelix.Edge.Service.Supervision.ProcessLaunch;
using Prirelix.Edge.Service.Updates;
using S = Prirelix.Edge.Service.Updates.UpdateOperationState;

namespace Prirelix.Edge.Tests.InstalledUpdates;

/// <summary>
/// Apply-staged, rollback and startup recovery through ProductionUpdateCoordinator with its
/// constructor seams: a proof that needs no DPAPI, supervisors whose module processes are fakes,
/// and a POS core readiness checker that is ready only while the given release is active. The
/// backup step runs the real PosSafeBackupProcessRunner against a small shell tool.
/// </summary>
public sealed class InstalledUpdateTests : IDisposable
{
    /// <summary>
    /// The two release ids differ only in their last two characters, which ArtifactId swaps for
    /// "f1".
    /// </summary>
    private const string ReleaseA = "0190f3a0-0000-7000-8000-0000000000a0";
    private const string ReleaseB = "0190f3a0-0000-7000-8000-0000000000b0";
    private readonly string root = Path.Combine(Path.GetTempPath(), "svcinstalled-" + Guid.NewGuid().ToString("N"));
    private readonly MachineDataPaths paths;
    private readonly ReleaseStateStore state;
    private readonly UpdateJournalStore journal;
    private readonly string tool;
    /// <summary>
    /// B by default, so applying B passes the readiness check; tests that expect a rollback set it
    /// to A.
    /// </summary>
    private string readyRelease = ReleaseB;

    public InstalledUpdateTests()
    {
        paths = MachineDataPaths.Create(root);
        MachineDataProvisioning.Execute(paths);
        var store = new ReleaseStore(paths.ReleasesDirectory);
        // Both releases are staged, but only A is recorded as active; B is the target of the apply
        // tests.
        foreach (var id in new[] { ReleaseA, ReleaseB }) Stage(store, id);
        state = new ReleaseStateStore(paths.ActiveReleaseStatePath, paths.PreviousReleaseStatePath);
        state.SaveActive(new ReleaseActivationState(ReleaseA, DateTimeOffset.UnixEpoch));
        journal = new UpdateJournalStore(paths.UpdateJournalPath);
        // Any content works, as long as the file exists for the script to copy.
        File.WriteAllText(paths.PosEdgeDatabasePath, "pos database");
        // backup --database DB --output DIR --reason R: copies DB into DIR and prints the copy's path.
        tool = Path.Combine(root, "Prirelix.Edge.Backend.SqliteMaintenance.exe");
        // $3 and $5 are the values after --database and --output, so the tool must be called with
        // exactly that argument order.
        File.WriteAllText(tool, "#!/bin/sh\nmkdir -p \"$5\" && cp \"$3\" \"$5/pos.bak\" && echo \"$5/pos.bak\"\n");
        // Without the execute bit, the backup process could not be started.
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public async Task ControlPipeApplyStagedWalksTheJournalToSucceeded()
    {
        // A control-pipe request with Administrator capability, so the administrative update
        // dispatcher takes it.
        var response = await Dispatcher(Coordinator()).DispatchAsync(ApplyRequest(ReleaseB), ControlPipeClientCapability.Administrator, default);

        Assert.True(response.Ok);
        Assert.Equal("Succeeded", response.Payload!.Value.GetProperty("update_state").GetString());
        // The full journal for a successful apply of a release that is already staged, with no
        // Downloading or Verifying steps.
        Assert.Equal([S.Staged, S.Preflight, S.Stopping, S.BackingUp, S.Activating, S.Starting, S.VerifyingReadiness, S.Committing, S.Succeeded], States());
        Assert.Equal("Succeeded", new JournalUpdateStatusProvider(journal).GetCurrentState());
        Assert.Equal(ReleaseB, state.LoadActive().State!.ReleaseId);
        // The release that was active before becomes the previous one.
        Assert.Equal(ReleaseA, state.LoadPrevious().State!.ReleaseId);
        // The name pos.bak comes from the script, and the copy lands in the backup directory
        // passed as --output.
        Assert.True(File.Exists(Path.Combine(paths.PosEdgeBackupDirectory, "pos.bak")));
    }

    /// <summary>
    /// A release handed in with its manifest hash in uppercase hex is downloaded, extracted, staged
    /// with its evidence and applied under the same operation.
    /// </summary>
    [Fact]
    public async Task StageAndApplyDownloadsStagesAndActivatesTheRelease()
    {
        const string releaseC = "0190f3a0-0000-7000-8000-0000000000c0";
        using var zip = new MemoryStream();
        // A one-entry zip; its bytes are the artifact whose hash and size go into the manifest.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var entry = new StreamWriter(archive.CreateEntry("Prirelix.Edge.Backend.exe").Open()))
            entry.Write("backend");
        var artifact = zip.ToArray();
        var manifest = Manifest(releaseC, LocalInstallerHandoff.Hash(artifact), artifact.Length);
        // Release C must be the one that becomes ready, or its apply would roll back.
        readyRelease = releaseC;

        // Uses the trusting signature policy in place of the default, which rejects signatures.
        // The manifest hash is given in uppercase, and the artifact source returns the zip bytes
        // for any URI.
        var result = await Coordinator(policy: new TrustedLocalBundleSignaturePolicy()).StageAndApplyAsync(
            new ProductReleaseStageRequest(manifest, LocalInstallerHandoff.Hash(manifest).ToUpperInvariant(),
                ReleaseContractJson.SerializeModuleSet(ModuleSet(releaseC)), new ArtifactSource(artifact), Request(releaseC)), default);

        Assert.True(result.Succeeded);
        // Downloading and Verifying come before the same steps an apply of an already staged
        // release goes through.
        Assert.Equal([S.Downloading, S.Verifying, S.Staged, S.Preflight, S.Stopping, S.BackingUp, S.Activating, S.Starting, S.VerifyingReadiness, S.Committing, S.Succeeded], States());
        Assert.Equal(releaseC, state.LoadActive().State!.ReleaseId);
    }

    [Fact]
    public async Task TargetThatNeverBecomesReadyIsRolledBack()
    {
        // Readiness holds only for A, so B never becomes ready after activation.
        readyRelease = ReleaseA;

        var result = await Coordinator().ApplyStagedAsync(Request(ReleaseB), default);

        Assert.Equal(ProductionUpdateFailureReason.ActivationFailed, result.FailureReason);
        Assert.Equal(S.RolledBack, result.State);
        // Checks only the tail: readiness verification fails, then the rollback runs and is
        // verified.
        Assert.Equal([S.VerifyingReadiness, S.RollingBack, S.RollbackVerifying, S.RolledBack], States()[^4..]);
        Assert.Equal(ReleaseA, state.LoadActive().State!.ReleaseId);
    }

    [Fact]
    public async Task ApplyWhileAnotherOperationIsOpenIsAConflict()
    {
        // An open operation whose journal stops at Staged with no end state.
        journal.Append("op_" + new string('1', 32), S.Staged, DateTimeOffset.UtcNow);

        var response = await Dispatcher(Coordinator()).DispatchAsync(ApplyRequest(ReleaseB), ControlPipeClientCapability.Administrator, default);

        // The journal is unchanged and nothing was activated, so the conflict is refused before
        // any step.
        Assert.Equal("UPDATE_CONFLICT", response.Error!.Code);
        Assert.Equal([S.Staged], States());
        Assert.Equal(ReleaseA, state.LoadActive().State!.ReleaseId);
    }

    [Fact]
    public async Task JournalLeftMidActivationIsRolledBackAtStartup()
    {
        // Sets up a stop after Starting: reversible evidence from A to B, a journal ending at
        // Starting, B active with A previous, and readiness only for A.
        var operation = "op_" + new string('2', 32);
        new UpdateOperationEvidenceStore(paths.UpdateOperationEvidencePath)
            .Save(new UpdateOperationEvidence(operation, ReleaseA, ReleaseB, UpdateMigrationClass.Reversible));
        foreach (var step in new[] { S.Staged, S.Preflight, S.Stopping, S.BackingUp, S.Activating, S.Starting })
            journal.Append(operation, step, DateTimeOffset.UtcNow);
        state.SavePrevious(new ReleaseActivationState(ReleaseA, DateTimeOffset.UnixEpoch));
        state.SaveActive(new ReleaseActivationState(ReleaseB, DateTimeOffset.UnixEpoch));
        readyRelease = ReleaseA;

        // StartAsync runs the recovery, which finishes the interrupted operation by rolling back
        // to A.
        await new UpdateRecoveryHostedService(Coordinator(), NullLogger<UpdateRecoveryHostedService>.Instance).StartAsync(default);

        Assert.Equal([S.Starting, S.RollingBack, S.RollbackVerifying, S.RolledBack], States()[^4..]);
        Assert.Equal(ReleaseA, state.LoadActive().State!.ReleaseId);
    }

    [Theory]
    [InlineData(long.MaxValue / 4, "windows")]
    [InlineData(0L, "linux")]
    public async Task PreflightRejectionFailsBeforeAnythingIsStopped(long requiredFreeBytes, string platform)
    {
        // Collects every fake process the pipeline starts, so the test can tell whether any was
        // stopped.
        var running = new List<FakeModuleProcess>();
        // Row 1 asks for long.MaxValue / 4 free bytes; row 2 targets linux instead of the default
        // windows. Either one stops the apply at Preflight.
        var request = Request(ReleaseB) with { RequiredFreeBytes = requiredFreeBytes, CompatibilityTarget = Target(platform) };

        var result = await Coordinator(running).ApplyStagedAsync(request, default);

        Assert.False(result.Succeeded);
        Assert.Equal([S.Staged, S.Preflight, S.Failed], States());
        Assert.Equal(ReleaseA, state.LoadActive().State!.ReleaseId);
        // No recorded fake was signalled or terminated, which shows nothing was stopped.
        Assert.DoesNotContain(running, process => process.Exited);
    }

    [Theory]
    [InlineData("", "EmptyOutput")]
    [InlineData("/backups/a.bak\n/backups/b.bak\n", "EmptyOutput")]
    [InlineData("missing", "ArtifactNotFound")]
    public void BackupExecutorAcceptsOnlyOneExistingPath(string output, string reason)
    {
        // "missing" becomes a path under root that was never created.
        output = output == "missing" ? Path.Combine(root, "missing.bak") : output;
        // The scripted runner ignores the request and returns the fixed output with exit code 0,
        // so only the output decides the result. Empty output and output with two paths are both
        // reported as EmptyOutput.
        var executor = new PosSafeBackupExecutor(new ScriptedRunner(output), new PosSafeBackupFileSystem());

        var result = executor.Execute(new PosBackupRequest(tool, paths.PosEdgeDatabasePath, paths.PosEdgeBackupDirectory, "test", TimeSpan.FromSeconds(5)));

        Assert.Equal(reason, result.FailureReason.ToString());
    }

    [Fact]
    public void HandoffLoadsWhatWasSavedAndRefusesAnEditedBinding()
    {
        var handoff = new LocalInstallerHandoff(paths);
        // A binding from A to B with fixed hashes and one module file.
        var binding = new InstalledBundleEvidence("local-installed-bundle-v1", root, "installer_" + new string('3', 32), ReleaseA, ReleaseB,
            new string('c', 64), new string('d', 64), new Dictionary<string, string> { ["modules/a.exe"] = new string('e', 64) }, [], null, [], "none");
        // Saves the pending handoff and records the same binding as active for release B.
        handoff.Save(binding, new PlainProof());
        handoff.RememberActive(binding, new PlainProof());

        // Compares the serialized JSON, since the loaded binding is a different object.
        Assert.Equal(JsonSerializer.Serialize(binding), JsonSerializer.Serialize(handoff.Load(new PlainProof())));
        Assert.Equal(JsonSerializer.Serialize(binding), JsonSerializer.Serialize(handoff.LoadRelease(ReleaseB, new PlainProof())));
        // Remembered only for B, so A has no binding.
        Assert.Null(handoff.LoadRelease(ReleaseA, new PlainProof()));
        // Beginning an attempt with a different installer id throws while this handoff is pending.
        Assert.Throws<InvalidDataException>(() => handoff.BeginAttempt("installer_" + new string('4', 32)));
        var pending = Path.Combine(paths.StateDirectory, "installer-handoff.json");
        var envelope = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(pending))!;
        // Decodes the base64 binding, changes "none" to "forward-only" and re-encodes it, leaving
        // the rest of the envelope untouched; Load must then refuse it.
        envelope["binding"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            Encoding.UTF8.GetString(Convert.FromBase64String(envelope["binding"]!.GetValue<string>())).Replace("\"none\"", "\"forward-only\"")));
        File.WriteAllText(pending, envelope.ToJsonString());
        Assert.Throws<InvalidDataException>(() => handoff.Load(new PlainProof()));
        // Finish removes the pending handoff, so Exists turns false.
        handoff.Finish();
        Assert.False(handoff.Exists);
    }

    /// <summary>
    /// The journal's states in the order they were appended; the assertions compare whole sequences
    /// or their tails.
    /// </summary>
    private UpdateOperationState[] States() => journal.Load().Snapshot!.Entries.Select(entry => entry.State).ToArray();

    /// <summary>
    /// The platform defaults to windows and the target accepts every host capability; only the
    /// preflight theory passes another platform.
    /// </summary>
    private static ReleaseCompatibilityTarget Target(string platform = "windows") => new(platform, "amd64",
        new ReleaseRuntimeCompatibility(null!, "1.0.0", 1, new HashSet<string> { "1" }, new HashSet<string>(EdgeHostCapabilitiesV1.All)));

    /// <summary>
    /// Each call makes a new operation id, asks for 0 free bytes and points at the script as the
    /// backup tool.
    /// </summary>
    private ApplyStagedReleaseRequest Request(string release) =>
        new("op_" + Guid.NewGuid().ToString("N"), release, Target(), tool, 0L, true);

    private static ControlRequestEnvelope ApplyRequest(string release) =>
        new(1, "req-1", "runtime.release.apply-staged", JsonDocument.Parse($"{{\"release_id\":\"{release}\"}}").RootElement);

    private AdministrativeUpdateControlRequestDispatcher Dispatcher(ProductionUpdateCoordinator coordinator) =>
        new(coordinator, Target(), tool, new UnimplementedControlRequestDispatcher());

    /// <summary>
    /// The running list is shared with FakePipeline, and the live runtime starts out supervising A.
    /// supervisorFactory builds a supervisor for whatever release the coordinator activates.
    /// Readiness reads the active release from the store on every check and compares it with
    /// readyRelease.
    /// </summary>
    private ProductionUpdateCoordinator Coordinator(List<FakeModuleProcess>? running = null, IReleaseManifestSignaturePolicy? policy = null)
    {
        running ??= [];
        ModuleSupervisor Supervisor(string release) => new(
            ModuleRegistry.Create(ModuleSet(release)), new FakePipeline(running), TimeSpan.FromMinutes(10), startupHealthGate: new ReadyGate());
        var logger = new StructuredLogger(
            new StructuredLogFactory(new BuildMetadata("Prirelix Edge", "service", "1.0.0", new string('a', 40), DateTimeOffset.UnixEpoch, "net10.0")),
            new NullSink());
        return new ProductionUpdateCoordinator(paths, new ModuleSupervisorRuntime(() => Supervisor(ReleaseA)),
            new ModuleLaunchFailureReporter(logger), policy ?? new RejectingReleaseManifestSignaturePolicy(),
            new ActiveReleaseReadiness(() => state.LoadActive().State?.ReleaseId == readyRelease),
            new PlainProof(), supervisorFactory: Supervisor);
    }

    /// <summary>
    /// Replaces the last two characters with "f1"; ReleaseA, ending "a0", gives an id ending "f1",
    /// and so does ReleaseB.
    /// </summary>
    private static string ArtifactId(string release) => release[..^2] + "f1";

    /// <summary>
    /// One module whose artifact id is derived from the release, so each release has its own module
    /// set.
    /// </summary>
    private static WindowsModuleSetV1 ModuleSet(string release) => new(1, [new WindowsModuleV1(
        "Prirelix.Edge.Backend", ArtifactId(release), true, "modules/Prirelix.Edge.Backend/Prirelix.Edge.Backend.exe", "data-root",
        new WindowsModuleHttpHealthV1("http://127.0.0.1:6354/health", 60, 10, 5, 2, 3),
        new WindowsModuleShutdownV1("process-signal", 15), new WindowsModuleRestartV1("on-failure", 1, 30, 5, 300), [], [])]);

    private static byte[] Manifest(string release, string artifactSha256, long artifactSize) =>
        ReleaseContractJson.SerializeManifest(new ReleaseManifestV1(1, release, "1.0.0", "2026-01-02T03:04:05Z", new string('a', 40),
            [new ReleaseArtifactV1(ArtifactId(release), "pos-edge", "1.0.0", "windows", "amd64", "application/zip",
                "local-artifact:pos-edge.zip", artifactSha256, artifactSize, "local-build:unsigned", "local-build:sbom:pos-edge")],
            new ReleaseCompatibilityV1(), "none"));

    /// <summary>
    /// Writes the manifest, its SHA-256 sidecar, the module set and a proof tying the release id to
    /// both hashes, then commits the staging folder into the store.
    /// </summary>
    private static void Stage(ReleaseStore store, string release)
    {
        var manifest = Manifest(release, new string('b', 64), 42);
        var modules = ReleaseContractJson.SerializeModuleSet(ModuleSet(release));
        var staging = store.BeginStaging(release);
        File.WriteAllBytes(Path.Combine(staging, "release-manifest.json"), manifest);
        File.WriteAllText(Path.Combine(staging, "release-manifest.json.sha256"), LocalInstallerHandoff.Hash(manifest));
        File.WriteAllBytes(Path.Combine(staging, "windows-module-set.json"), modules);
        File.WriteAllBytes(Path.Combine(staging, "release-verification.dpapi"),
            new PlainProof().Protect(release, LocalInstallerHandoff.Hash(manifest), LocalInstallerHandoff.Hash(modules)));
        store.CommitStaging(release, staging);
    }

    /// <summary>
    /// The "proof" is plain UTF-8 text "release|manifest hash|module-set hash"; Verify rebuilds it
    /// and compares it byte for byte.
    /// </summary>
    private sealed class PlainProof : IStagedReleaseVerificationProof
    {
        public byte[] Protect(string releaseId, string manifestSha256, string moduleSetSha256) =>
            Encoding.UTF8.GetBytes($"{releaseId}|{manifestSha256}|{moduleSetSha256}");

        public bool Verify(ReadOnlySpan<byte> proof, string releaseId, string manifestSha256, string moduleSetSha256) =>
            proof.SequenceEqual(Protect(releaseId, manifestSha256, moduleSetSha256));
    }

    private sealed class ArtifactSource(byte[] content) : IArtifactContentSource
    {
        /// <summary>
        /// Ignores the URI; every call returns a new stream over the same bytes.
        /// </summary>
        public Task<Stream> OpenReadAsync(string uri, CancellationToken cancellationToken) =>
            Task.FromResult<Stream>(new MemoryStream(content));
    }

    private sealed class ActiveReleaseReadiness(Func<bool> ready) : IPosCoreReadinessChecker
    {
        public Task<bool> CheckAsync(CancellationToken cancellationToken) => Task.FromResult(ready());
    }

    private sealed class ScriptedRunner(string output) : IPosBackupProcessRunner
    {
        public PosBackupProcessOutput Run(PosBackupRequest request) => new(false, 0, output);
    }

    private sealed class NullSink : IStructuredLogSink
    {
        public void Write(StructuredLogRecord record, ReadOnlyMemory<byte> utf8JsonLine) { }
    }

    /// <summary>
    /// Reports every module ready at once, so supervisors start without any HTTP health probe.
    /// </summary>
    private sealed class ReadyGate : IModuleStartupHealthGate
    {
        public Task<bool> WaitUntilReadyAsync(WindowsModuleV1 module, ManagedModuleProcess process, CancellationToken cancellationToken) =>
            Task.FromResult(true);
    }

    private sealed class FakePipeline(List<FakeModuleProcess> running) : IModuleActivationPipeline
    {
        /// <summary>
        /// Each activation makes and records a new fake, used as both the process API and the job
        /// API, with handle and process id 1.
        /// </summary>
        public ManagedModuleProcess Activate(string moduleId)
        {
            var fake = new FakeModuleProcess();
            running.Add(fake);
            return new ManagedModuleProcess(fake, fake, new SafeKernelHandle(1, false), 1, ModuleProcessJob.Create(fake));
        }
    }

    /// <summary>
    /// A module process that runs until it is signalled or terminated.
    /// </summary>
    private sealed class FakeModuleProcess : IWindowsProcessNativeApi, IWindowsJobNativeApi
    {
        /// <summary>
        /// Set by a signal, a process termination or a job termination; WaitForExit returns it, so
        /// a wait after a stop succeeds at once.
        /// </summary>
        internal bool Exited { get; private set; }

        public bool WaitForExit(SafeKernelHandle processHandle, TimeSpan timeout) => Exited;
        public uint GetExitCode(SafeKernelHandle processHandle) => 0;
        public void TerminateProcess(SafeKernelHandle processHandle) => Exited = true;
        public SafeKernelHandle CreateJobWithKillOnClose() => new(2, false);
        public void AssignAndVerify(SafeKernelHandle jobHandle, SafeKernelHandle processHandle) { }
        public void ResumeThread(SafeKernelHandle threadHandle) { }
        /// <summary>
        /// The assignment's value is true, so the signal is reported as delivered.
        /// </summary>
        public bool TrySignalProcessGroup(uint processId) => Exited = true;
        public void TerminateJob(SafeKernelHandle jobHandle, uint exitCode) => Exited = true;
        public SafeKernelHandle OpenCurrentPrimaryToken() => throw new NotSupportedException();
        public SafeKernelHandle OpenProcessPrimaryToken(SafeKernelHandle processHandle) => throw new NotSupportedException();
        public void VerifyToken(SafeKernelHandle tokenHandle, TokenVerificationRequirements requirements) => throw new NotSupportedException();
        public SafeKernelHandle CreateRestrictedToken(SafeKernelHandle sourceTokenHandle, TokenRestrictionRequest request) => throw new NotSupportedException();
        public NativeSuspendedProcessHandles CreateSuspendedProcess(SafeKernelHandle tokenHandle, SuspendedProcessCreationRequest request) => throw new NotSupportedException();
    }
}
