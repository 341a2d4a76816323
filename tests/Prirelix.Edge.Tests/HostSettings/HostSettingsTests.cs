/*
 * Runs the host's settings client and elevated apply mode against a pipe server started inside the
 * test. Serve accepts one request per connection and passes it to a callback, which either writes
 * a raw frame or runs the service chain built by ServeChain with Administrator capability. Request
 * files are written and digested through ElevatedSettingsRequestFile, then applied, tampered with,
 * moved or given altered digests. The stop token, shared by every serve loop a test starts, is
 * cancelled in Dispose before the data root is deleted.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using Prirelix.Edge.Contracts.Control;
using Prirelix.Edge.Contracts.Runtime;
using Prirelix.Edge.Host.Shell.ServiceConnection;
using Prirelix.Edge.Service.ControlPipe;
using Prirelix.Edge.Service.ControlPipe.Restart;
using Prirelix.Edge.Service.ControlPipe.RuntimeOperations;
using Prirelix.Edge.Service.ControlPipe.StatusEvents;
using Prirelix.Edge.Service.Hosting;

namespace Prirelix.Edge.Tests.HostSettings;

/// <summary>
/// The host's settings client and elevated apply mode against the service's own dispatch chain,
/// served on a pipe with a settings store in a temporary data root.
/// </summary>
public sealed class HostSettingsTests : IDisposable
{
    /// <summary>
    /// An https URL; the ftp variant in the exit-code theory is refused before anything is saved.
    /// </summary>
    private const string LicenseUrl = "https://license.prirelix.test";
    private readonly string root = Directory.CreateTempSubdirectory("hostsettings-").FullName;
    private readonly string pipeName = "hostsettings-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Cancels every serve loop a test starts, including loops still waiting for a connection.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private readonly MachineDataPaths paths;
    private readonly EdgeServiceSettingsClient client;

    public HostSettingsTests()
    {
        paths = MachineDataPaths.Create(root);
        client = new EdgeServiceSettingsClient(pipeName);
    }

    public void Dispose()
    {
        // Cancelled before the root is deleted, so the waiting serve loops end instead of
        // lingering on the pipe name.
        stop.Cancel();
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public async Task ClientReadsTheServiceSettings()
    {
        // Nothing provisions the data root here, so the configuration folder has to be created
        // first.
        Directory.CreateDirectory(Path.GetDirectoryName(paths.PosEdgeConfigurationPath)!);
        File.WriteAllText(paths.PosEdgeConfigurationPath, """{"POS_EDGE_DISPLAY_NAME":"Counter-2","POS_LOG_LEVEL":"warn"}""");
        ServeChain("Healthy");

        var settings = await client.GetRuntimeSettingsAsync();

        Assert.Equal("Counter-2", settings.PosCore.TerminalName);
        // The file holds "warn", and the client reports it uppercased.
        Assert.Equal("WARN", settings.PosCore.LogLevel);
        // The HTTP address and printer instance id are absent from the file, so these values are
        // what the service reports when the file does not set them.
        Assert.Equal("0.0.0.0:6354", settings.PosCore.HttpAddress);
        Assert.Equal("prirelix-edge-adapter-windows-local", settings.WindowsPrinters.InstanceId);
    }

    [Fact]
    public void ElevatedModeAppliesTheCoordinatorsRequestFile()
    {
        // The restart answers Healthy, so the apply ends with the success exit code.
        ServeChain("Healthy");
        // Writes the request to a file of its own and returns the path; the digest is then taken
        // over the bytes just written.
        string requestPath = ElevatedSettingsRequestFile.Write(Request(LicenseUrl));
        string digest = ElevatedSettingsRequestFile.ComputeDigest(requestPath);

        // True means the helper argument was recognised, and exitCode carries the outcome of the
        // apply.
        Assert.True(ElevatedSettingsApplyMode.TryRun(Helper(requestPath, digest), client, out int exitCode));

        Assert.Equal(ElevatedSettingsApplyCoordinator.SuccessExitCode, exitCode);
        // The request file is consumed by the apply.
        Assert.False(File.Exists(requestPath));
        var core = JsonNode.Parse(File.ReadAllText(paths.PosEdgeConfigurationPath))!;
        Assert.Equal("Front-counter", (string?)core["POS_EDGE_DISPLAY_NAME"]);
        // "debug" in the request is saved as "DEBUG".
        Assert.Equal("DEBUG", (string?)core["POS_LOG_LEVEL"]);
        Assert.Equal(LicenseUrl, (string?)core["LICENSE_SERVER_URL"]);
        var printers = JsonNode.Parse(File.ReadAllText(paths.WindowsPrintersConfigurationPath))!;
        Assert.Equal("printers-front", (string?)printers["WINDOWS_PRINTERS_INSTANCE_ID"]);
    }

    /// <summary>
    /// A null restart status composes the service's NotComposed coordinator, which answers
    /// RUNTIME_RESTART_FAILED after saving.
    /// </summary>
    [Theory]
    [InlineData(null, LicenseUrl, false, 3, true)]
    [InlineData("Degraded", LicenseUrl, false, 3, true)]
    [InlineData("Healthy", "ftp://license.prirelix.test", false, 4, false)]
    [InlineData("Healthy", LicenseUrl, true, 4, false)]
    public void ElevatedModeExitCodes(string? restartStatus, string licenseUrl, bool tamper, int expectedExitCode, bool saved)
    {
        // Rows 1 and 2 save and then fail the restart, ending with exit 3. Row 3 has an ftp
        // license URL and row 4 a file edited after hashing; both end with exit 4 and nothing
        // saved.
        ServeChain(restartStatus);
        string requestPath = ElevatedSettingsRequestFile.Write(Request(licenseUrl));
        string digest = ElevatedSettingsRequestFile.ComputeDigest(requestPath);
        if (tamper)
        {
            // The digest was taken before this edit, so it no longer matches the file's bytes.
            File.WriteAllText(requestPath, File.ReadAllText(requestPath).Replace("Front-counter", "Back-counter"));
        }

        Assert.True(ElevatedSettingsApplyMode.TryRun(Helper(requestPath, digest), client, out int exitCode));

        Assert.Equal(expectedExitCode, exitCode);
        // The request file is gone in every case, including refused ones.
        Assert.False(File.Exists(requestPath));
        // Nothing else in the test creates the POS configuration, so its presence shows whether
        // the settings were saved.
        Assert.Equal(saved, File.Exists(paths.PosEdgeConfigurationPath));
    }

    [Fact]
    public void ElevatedModeRunsOnlyForTheHelperArgument()
    {
        // The overload without a client returns false for arguments that are not the helper
        // argument, and the host goes on to its normal shell.
        Assert.False(ElevatedSettingsApplyMode.TryRun([], out _));
        Assert.False(ElevatedSettingsApplyMode.TryRun(["--minimized"], out _));
        // The elevated copy never falls through to the shell, even with its arguments cut short.
        Assert.True(ElevatedSettingsApplyMode.TryRun([ElevatedSettingsApplyCoordinator.HelperArgument], out int exitCode));
        // With the path and digest missing, the apply fails with ApplyFailedExitCode.
        Assert.Equal(ElevatedSettingsApplyCoordinator.ApplyFailedExitCode, exitCode);
    }

    /// <summary>
    /// No server at all, a frame that is not JSON, a close without an answer, and an answer whose
    /// payload is not settings.
    /// </summary>
    [Theory]
    [InlineData(null, "ConnectTimeout")]
    [InlineData("not json", "InvalidResponse")]
    [InlineData("", "PipeUnavailable")]
    [InlineData("""{"schema_version":1,"request_id":"ID","ok":true,"payload":{"pos_core":1},"error":null}""", "InvalidResponse")]
    public async Task ClientMapsConnectionFailures(string? answer, string expectedFailure)
    {
        // A null answer starts no server at all, so the client times out connecting.
        if (answer is not null)
        {
            Serve(async (request, stream) =>
            {
                // An empty answer closes the connection after the request without writing
                // anything.
                if (answer.Length > 0)
                {
                    // The request id is copied into the reply, so only the body is wrong: either
                    // it is not JSON, or its payload has pos_core as a number.
                    byte[] frame = Encoding.UTF8.GetBytes(answer.Replace("ID", request.RequestId));
                    // The frame starts with its length as a four-byte integer in machine byte
                    // order, as written by BitConverter.
                    await stream.WriteAsync(BitConverter.GetBytes(frame.Length));
                    await stream.WriteAsync(frame);
                }
            });
        }

        var exception = await Assert.ThrowsAsync<EdgeServiceConnectionException>(() => client.GetRuntimeSettingsAsync());

        Assert.Equal(expectedFailure, exception.Failure.ToString());
    }

    /// <summary>
    /// Paths outside the elevation folder are refused and left alone: a sibling folder sharing the
    /// prefix, another file name prefix or extension.
    /// </summary>
    [Theory]
    [InlineData("Prirelix/elevation2/settings-sibling.json")]
    [InlineData("Prirelix/elevation/other-prefix.json")]
    [InlineData("Prirelix/elevation/settings-extension.txt")]
    public void RequestFileRefusesPathsOutsideTheElevationFolder(string relativePath)
    {
        string written = ElevatedSettingsRequestFile.Write(Request(LicenseUrl));
        string digest = ElevatedSettingsRequestFile.ComputeDigest(written);
        // Puts a GUID after "settings-" where the name has it. Each row changes one thing: the
        // folder (elevation2), the file prefix, or the extension.
        string path = Path.Combine(Path.GetTempPath(), relativePath.Replace("settings-", "settings-" + Guid.NewGuid().ToString("N")));
        // Creates the sibling folder, which does not exist yet for the first row.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.Move(written, path);
        try
        {
            var exception = Assert.Throws<InvalidDataException>(() => ElevatedSettingsRequestFile.ReadAndDelete(path, digest));

            Assert.Equal("EDGE_SETTINGS_ELEVATION_PATH_INVALID", exception.Message);
            // A refused path is left in place, unlike a file refused for its digest, which is
            // deleted.
            Assert.True(File.Exists(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// The digest must be the SHA-256 of the bytes read, in either letter case; a refused file is
    /// still deleted.
    /// </summary>
    [Theory]
    [InlineData("upper", null)]
    [InlineData("other", "EDGE_SETTINGS_ELEVATION_DIGEST_INVALID")]
    [InlineData("short", "EDGE_SETTINGS_ELEVATION_DIGEST_INVALID")]
    public void RequestFileChecksTheDigest(string digestKind, string? expectedError)
    {
        string path = ElevatedSettingsRequestFile.Write(Request(LicenseUrl));
        string digest = ElevatedSettingsRequestFile.ComputeDigest(path);
        // An uppercase copy of the true digest, a different 64-character string, or the true
        // digest cut to 63 characters.
        digest = digestKind switch
        {
            "upper" => digest.ToUpperInvariant(),
            "other" => new string('0', 64),
            _ => digest[..63]
        };

        // Record.Exception returns null on success, after the read's terminal name has been
        // checked.
        var read = Record.Exception(() => Assert.Equal("Front-counter", ElevatedSettingsRequestFile.ReadAndDelete(path, digest).TerminalName));

        Assert.Equal(expectedError, read?.Message);
        // The file is deleted whether the digest passed or failed.
        Assert.False(File.Exists(path));
    }

    /// <summary>
    /// The order is the helper argument, then the request path, then the digest.
    /// </summary>
    private static string[] Helper(string requestPath, string digest) =>
        [ElevatedSettingsApplyCoordinator.HelperArgument, requestPath, digest];

    /// <summary>
    /// Positional fields; the tests check the log level "debug", the terminal name "Front-counter",
    /// the printer instance "printers-front" and the license URL passed in.
    /// </summary>
    private static RuntimeSettingsApplyRequestV1 Request(string licenseUrl) => new(
        "debug", string.Empty, string.Empty, false, "pos-sync-sender-main", 25, "2s", 100, 2, "30s", "5m", "10s",
        120, "3s", licenseUrl, "Front-counter", true, "pos-print-worker-main", "2s", "10s", "printers-front");

    /// <summary>
    /// The service's chain as Program composes it for these operations: authorization, runtime
    /// operations with the settings store, then the not-implemented tail.
    /// </summary>
    private void ServeChain(string? restartStatus)
    {
        // Null selects the coordinator that fails every restart. Otherwise the restart "succeeds"
        // with the given status: Healthy gives success and Degraded gives exit 3.
        IEdgeRuntimeRestartCoordinator restart = restartStatus is null
            ? new NotComposedEdgeRuntimeRestartCoordinator()
            : new RestartedAs(restartStatus);
        // Reads the build metadata of the service assembly, which contains MachineDataPaths.
        var status = new BuildMetadataEdgeRuntimeStatusProvider(BuildMetadataReader.Read(typeof(MachineDataPaths).Assembly));
        // Authorization is the outer layer and receives the Administrator capability passed below.
        // The runtime operations dispatcher saves into this test's paths.
        var chain = new AuthorizationControlRequestDispatcher(new RuntimeOperationsControlRequestDispatcher(
            new EdgeRuntimeOverviewProvider(status, paths, root),
            new EdgeRuntimeSettingsStore(paths),
            restart,
            new UnimplementedControlRequestDispatcher()));
        // Each connection is answered with the chain's response to its single request.
        Serve(async (request, stream) =>
            await ControlFrameCodec.WriteResponseAsync(stream, await chain.DispatchAsync(request, ControlPipeClientCapability.Administrator, stop.Token)));
    }

    /// <summary>
    /// Runs as a fire-and-forget task; with one allowed instance, a new server is created after
    /// each exchange, and the loop ends when stop is cancelled.
    /// </summary>
    private void Serve(Func<ControlRequestEnvelope, Stream, Task> answer) => _ = Task.Run(async () =>
    {
        while (!stop.IsCancellationRequested)
        {
            await using var server = new NamedPipeServerStream(
                pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await server.WaitForConnectionAsync(stop.Token);
            // Reads exactly one request before answering; the null-forgiving operator assumes the
            // client sent one.
            await answer((await ControlFrameCodec.ReadRequestAsync(server, stop.Token))!, server);
        }
    });

    /// <summary>
    /// Reports every runtime restart as done, with the given overall status; restarting a single
    /// module is not supported.
    /// </summary>
    private sealed class RestartedAs(string overallStatus) : IEdgeRuntimeRestartCoordinator
    {
        public Task<EdgeRuntimeRestartOutcome> RestartRuntimeAsync(CancellationToken cancellationToken) =>
            Task.FromResult(EdgeRuntimeRestartOutcome.Restarted(overallStatus));

        public Task<EdgeModuleRestartOutcome> RestartModuleAsync(string moduleId, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
    }
}
