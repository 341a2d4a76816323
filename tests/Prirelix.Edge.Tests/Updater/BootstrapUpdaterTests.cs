/*
 * Tests the bootstrap updater against real files under a per-test temporary directory, with the
 * Windows-facing parts faked. Stage runs the service-side coordinator so that an operation is
 * written for a verified payload, and then a runner reads and executes that operation. One fake
 * serves as service controller, readiness probe and host controller, appending each call to a
 * shared events list so the tests can check the exact order of steps. The second class runs the
 * named-pipe readiness probe against a served control pipe that reports a chosen build version.
 */
using Microsoft.Extensions.Hosting;
using Prirelix.Edge.Contracts.Runtime;
using Prirelix.Edge.Service.ControlPipe;
using Prirelix.Edge.Service.ControlPipe.StatusEvents;
using Prirelix.Edge.Service.Updates;
using Prirelix.Edge.Tests.Host;
using Prirelix.Edge.Updater;

namespace Prirelix.Edge.Tests.Updater;

public sealed class BootstrapUpdateRunnerTests : IDisposable
{
    /// <summary>
    /// The malformed-id test builds its rejected id by appending a path traversal to this id.
    /// </summary>
    private const string OperationId = "op_0123456789abcdef";
    private const string ServiceFile = "Prirelix.Edge.Service/Prirelix.Edge.Service.dll";
    private const string HostFile = "Prirelix.Edge.Host/Prirelix.Edge.Host.exe";

    /// <summary>
    /// xUnit creates a fresh instance for each test, so every test gets its own root, and Dispose
    /// removes it recursively.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("prirelix-updater-").FullName;
    /// <summary>
    /// Filled by WindowsParts in call order, so tests can assert the exact sequence and not just
    /// which calls were made.
    /// </summary>
    private readonly List<string> events = [];

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Sits under the same data/state root that Stage hands to the coordinator; the tests inspect
    /// payload, backup and committed entries here.
    /// </summary>
    private string OperationDirectory => Path.Combine(root, "data", "state", "bootstrap-updates", OperationId);

    private string Installed(string relativePath) => Path.Combine(root, "pf", "Prirelix", "Edge", relativePath);

    private BootstrapUpdateRunner Runner(string reportedServiceVersion)
    {
        // A single instance plays all three roles so every call lands in one ordered list.
        var windows = new WindowsParts(events, reportedServiceVersion);
        return new BootstrapUpdateRunner(new TempRootFileSystem(Path.Combine(root, "data"), Path.Combine(root, "pf")), windows, windows, windows);
    }

    /// <summary>An installed 1.0.0 service, and a 2.0.0 service plus a new host staged by the service's own coordinator.</summary>
    private void Stage()
    {
        // Only the service is installed beforehand, which is why rollback must leave no host file
        // behind.
        Write(Installed(ServiceFile), "service 1.0.0");
        var verified = Path.Combine(root, "verified");
        Write(Path.Combine(verified, ServiceFile), "service 2.0.0");
        Write(Path.Combine(verified, HostFile), "host 2.0.0");
        var broker = new RecordingBroker();
        // The coordinator writes the operation under data/state, and the broker records the launch
        // rather than scheduling it.
        new BootstrapUpdateCoordinator(Path.Combine(root, "data", "state"), broker, broker).PrepareAndLaunch(
            new VerifiedBootstrapUpdateRequest(OperationId, verified, "2.0.0", "1.0.0", TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5), [ServiceFile, HostFile]));
        // Confirms the hand-over happened before the test plays the scheduler and runs the updater
        // itself.
        Assert.Equal(OperationId, broker.LaunchedOperationId);
    }

    private static void Write(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    [Fact]
    public void UpdateReplacesFilesAndCommitsOnceTheNewServiceIsReady()
    {
        Stage();

        // The fake reports 2.0.0, which is the version the runner waits for, so the probe
        // succeeds.
        var result = Runner(reportedServiceVersion: "2.0.0").Run(OperationId);

        Assert.Equal(BootstrapUpdateResult.Success, result);
        // Expected order: wait for the service to stop, stop the host, start the new service,
        // probe for 2.0.0, then restart the host, which had been running.
        Assert.Equal(["service.waitStopped", "host.stop", "service.start", "probe 2.0.0", "host.restart True"], events);
        Assert.Equal("service 2.0.0", File.ReadAllText(Installed(ServiceFile)));
        Assert.Equal("host 2.0.0", File.ReadAllText(Installed(HostFile)));
        // The replaced 1.0.0 service is kept in the operation's backup even after the update
        // commits.
        Assert.Equal("service 1.0.0", File.ReadAllText(Path.Combine(OperationDirectory, "backup", ServiceFile)));
        Assert.True(File.Exists(Path.Combine(OperationDirectory, "committed")));
    }

    [Fact]
    public void UpdateRollsBackWhenTheNewServiceNeverReportsItsVersion()
    {
        Stage();

        // The fake reports 1.0.0, so the probe for 2.0.0 throws and the runner must restore the
        // backup and probe for 1.0.0.
        var result = Runner(reportedServiceVersion: "1.0.0").Run(OperationId);

        Assert.Equal(BootstrapUpdateResult.CreateRolledBack(BootstrapUpdateFailureReason.ExecutionFailed), result);
        Assert.Equal(
            ["service.waitStopped", "host.stop", "service.start", "probe 2.0.0",
             "host.stop", "service.stop", "service.waitStopped", "service.start", "probe 1.0.0", "host.restart True"],
            events);
        Assert.Equal("service 1.0.0", File.ReadAllText(Installed(ServiceFile)));
        // The host file did not exist before the update, so rollback deletes it rather than
        // leaving the new one.
        Assert.False(File.Exists(Installed(HostFile)));
        Assert.True(File.Exists(Path.Combine(OperationDirectory, "backup", "rolled-back")));
        Assert.False(File.Exists(Path.Combine(OperationDirectory, "committed")));
    }

    [Fact]
    public void PayloadThatDoesNotMatchThePlanIsRejectedWithoutTouchingTheInstall()
    {
        Stage();
        // Overwrites the staged payload after the coordinator wrote the operation, so the content
        // no longer matches the plan.
        Write(Path.Combine(OperationDirectory, "payload", HostFile), "tampered");

        var result = Runner(reportedServiceVersion: "2.0.0").Run(OperationId);

        Assert.Equal(BootstrapUpdateResult.Rejected(BootstrapUpdateFailureReason.PayloadVerificationFailed), result);
        // Rejection happens before anything is stopped, so the host is only told to restart with
        // wasRunning false.
        Assert.Equal(["host.restart False"], events);
        Assert.Equal("service 1.0.0", File.ReadAllText(Installed(ServiceFile)));
        Assert.False(File.Exists(Installed(HostFile)));
        Assert.False(Directory.Exists(Path.Combine(OperationDirectory, "backup")));
    }

    [Fact]
    public void MalformedOperationIdIsRejectedBeforeAnythingRuns()
    {
        const string operationId = "op_0123456789abcdef/../x";
        // The same id is rejected both by the command-line entry point and by Run itself.
        Assert.Equal(Program.InvalidArgumentsExitCode, Program.Main(["--operation-id", operationId]));

        var result = Runner(reportedServiceVersion: "2.0.0").Run(operationId);

        Assert.Equal(BootstrapUpdateResult.Rejected(BootstrapUpdateFailureReason.InvalidOperationId), result);
        Assert.Empty(events);
    }

    /// <summary>Task Scheduler's side of the hand-over: the updater is run by the test itself.</summary>
    private sealed class RecordingBroker : IBootstrapUpdaterBroker, IHostApplicationLifetime
    {
        public string? LaunchedOperationId { get; private set; }
        /// <summary>
        /// These tokens never fire; the coordinator is only given this lifetime to satisfy its
        /// constructor.
        /// </summary>
        public CancellationToken ApplicationStarted => CancellationToken.None;
        public CancellationToken ApplicationStopping => CancellationToken.None;
        public CancellationToken ApplicationStopped => CancellationToken.None;
        /// <summary>
        /// Records the id in place of launching the updater process.
        /// </summary>
        public void Run(string operationId) => LaunchedOperationId = operationId;
        public void StopApplication() { }
    }

    /// <summary>The real file operations under temporary roots in place of the registry and Program Files.</summary>
    private sealed class TempRootFileSystem(string dataRoot, string programFiles) : IBootstrapUpdateFileSystem
    {
        /// <summary>
        /// Every operation except the two root lookups goes to the real implementation, so copying,
        /// deleting and atomic writes are exercised for real.
        /// </summary>
        private readonly BootstrapUpdateFileSystem files = new();

        public string GetMachineDataRoot() => dataRoot;
        public string GetProgramFiles() => programFiles;
        public string Combine(params string[] paths) => files.Combine(paths);
        public bool FileExists(string path) => files.FileExists(path);
        public byte[] ReadAllBytes(string path) => files.ReadAllBytes(path);
        public void CopyFile(string sourcePath, string destinationPath, bool overwrite) => files.CopyFile(sourcePath, destinationPath, overwrite);
        public void DeleteFile(string path) => files.DeleteFile(path);
        public void WriteAllBytesAtomically(string path, ReadOnlySpan<byte> contents) => files.WriteAllBytesAtomically(path, contents);
    }

    /// <summary>SCM, the control pipe and Task Scheduler: records the calls; the service only ever reports one version.</summary>
    private sealed class WindowsParts(List<string> events, string reportedServiceVersion)
        : IBootstrapServiceController, IBootstrapServiceReadinessProbe, IBootstrapHostController
    {
        public void Stop(string serviceName) => events.Add("service.stop");
        public void Start(string serviceName) => events.Add("service.start");
        public void WaitForStopped(string serviceName, TimeSpan timeout) => events.Add("service.waitStopped");

        public void WaitForReady(string expectedServiceVersion, TimeSpan timeout)
        {
            events.Add("probe " + expectedServiceVersion);
            // A mismatch stands for a service that never reports the expected version before the
            // timeout.
            if (expectedServiceVersion != reportedServiceVersion)
            {
                throw new TimeoutException();
            }
        }

        public bool StopForUpdate(TimeSpan timeout)
        {
            events.Add("host.stop");
            // Reporting that the host was running is what makes the runner pass true to
            // RestartAfterUpdate.
            return true;
        }

        public void RestartAfterUpdate(bool wasRunning, TimeSpan timeout) => events.Add("host.restart " + wasRunning);
    }
}

public sealed class NamedPipeBootstrapServiceReadinessProbeTests
{
    /// <summary>
    /// A unique name per test instance keeps parallel tests from reaching each other's pipes.
    /// </summary>
    private readonly string pipeName = "prirelix-updater-" + Guid.NewGuid().ToString("N");

    [Fact]
    public async Task ProbeReturnsOnceTheServiceStartsAndReportsTheExpectedVersion()
    {
        // The probe starts before any server exists, and the 300 ms delay makes its first attempts
        // fail, so the test shows it keeps trying until the service appears.
        var probe = Task.Run(() => new NamedPipeBootstrapServiceReadinessProbe(pipeName).WaitForReady("2.0.0", TimeSpan.FromSeconds(10)));
        await Task.Delay(300);

        // The server is disposed only after the probe has returned.
        await using (ServeService("2.0.0"))
        {
            await probe;
        }
    }

    [Fact]
    public async Task ProbeTimesOutWhileTheServiceReportsAnotherVersion()
    {
        await using var service = ServeService("1.0.0");

        // The service answers throughout, but with 1.0.0, so the probe gives up once its
        // one-second timeout has passed.
        Assert.Throws<TimeoutException>(() =>
            new NamedPipeBootstrapServiceReadinessProbe(pipeName).WaitForReady("2.0.0", TimeSpan.FromSeconds(1)));
    }

    /// <summary>The service's own runtime.status.get answer for a build of the given version.</summary>
    private ServedControlPipe ServeService(string componentVersion) => new(pipeName, new StatusEventsControlRequestDispatcher(
        new BuildMetadataEdgeRuntimeStatusProvider(
            new BuildMetadata("Prirelix Edge", "Prirelix.Edge.Service", componentVersion, new string('a', 40), DateTimeOffset.UnixEpoch, ".NET 10")),
        new UnimplementedControlRequestDispatcher()));
}
