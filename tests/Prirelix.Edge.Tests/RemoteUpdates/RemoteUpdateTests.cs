/*
 * Tests for remote update commands. Each test instance gets a fresh machine data tree, a newly
 * generated P-256 key whose public half is written as the trusted key, and a remote scope of
 * deployment-1 / node-1. Frame signs a command's JSON with a given key, Client verifies frames
 * against that scope, and Serve runs a loopback HTTP endpoint that answers by message type and
 * records receipts. The download test runs the real hosted service against that endpoint. Its
 * coordinator has a supervisor factory that throws and a manifest policy that rejects. Results are
 * read back from the remote state, the command's work directory and a logger that captures
 * exceptions.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Prirelix.Edge.Contracts.Diagnostics;
using Prirelix.Edge.Service.ControlPipe.Diagnostics;
using Prirelix.Edge.Service.Diagnostics;
using Prirelix.Edge.Service.Hosting;
using Prirelix.Edge.Service.Releases;
using Prirelix.Edge.Service.Supervision.Orchestration;
using Prirelix.Edge.Service.Updates;

namespace Prirelix.Edge.Tests.RemoteUpdates;

/// <summary>
/// Remote update commands: signature and scope verification by RemoteUpdateClient, the version
/// rule of RemoteUpdateHostedService, and the hosted service's poll, download
/// and receipt round against a loopback server.
/// </summary>
public sealed class RemoteUpdateTests : IDisposable
{
    /// <summary>
    /// A Guid-named root per test instance. Dispose deletes it together with the key.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "svcremote-" + Guid.NewGuid().ToString("N"));
    private readonly MachineDataPaths paths;
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public RemoteUpdateTests()
    {
        paths = MachineDataPaths.Create(root);
        // Provisioning creates the data directories before the trusted key and the scope are
        // written into them.
        MachineDataProvisioning.Execute(paths);
        File.WriteAllText(RemoteUpdateClient.TrustedKeyPath(paths), key.ExportSubjectPublicKeyInfoPem());
        new LocalInstallerHandoff(paths).ConfigureRemoteScope(new RemoteUpdateScope("deployment-1", "node-1"));
    }

    public void Dispose()
    {
        key.Dispose();
        Directory.Delete(root, true);
    }

    [Theory]
    [InlineData(false, 60)]
    [InlineData(true, -60)]
    public async Task SignedCommandForThisNodeVerifies(bool bootstrapStarted, int minutesLeft)
    {
        // The second case has a window that closed an hour ago and is still expected to verify
        // when bootstrapStarted is true. The refused test expects the same kind of command to fail
        // with windowExpired when the flag is false.
        var command = Command() with { NotAfter = DateTimeOffset.UtcNow.AddMinutes(minutesLeft) };

        var verified = await Client().VerifyAsync(Frame(key, command), default, bootstrapStarted);

        Assert.Equal(command, verified);
    }

    [Theory]
    [InlineData("wrong-key", "edge.update.remoteSignatureInvalid")]
    [InlineData("other-node", "edge.update.remoteScopeMismatch")]
    [InlineData("expired", "edge.update.windowExpired")]
    public async Task CommandIsRefused(string fault, string code)
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var command = Command();
        // Each fault changes exactly one thing: the signing key, the node id or the end of the
        // window.
        var frame = fault switch
        {
            "wrong-key" => Frame(other, command),
            "other-node" => Frame(key, command with { NodeDeviceId = "node-2" }),
            _ => Frame(key, command with { NotAfter = DateTimeOffset.UtcNow.AddSeconds(-1) }),
        };

        // The refusal code is carried as the message of an InvalidDataException.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Client().VerifyAsync(frame, default, false));

        Assert.Equal(code, error.Message);
    }

    [Theory]
    [InlineData("1.10.0", "1.9.0", true)]
    [InlineData("1.0.0-rc.2", "1.0.0-rc.10", false)]
    public void NewerVersionFollowsSemVerPrecedence(string candidate, string current, bool newer) =>
        Assert.Equal(newer, RemoteUpdateHostedService.NewerVersion(candidate, current));

    /// <summary>
    /// The payload the server hands out differs from the signed command in its hash: the command is
    /// taken and downloaded, then refused, and both receipts reach the server.
    /// </summary>
    [Fact]
    public async Task DownloadedPayloadThatDoesNotMatchTheCommandIsRefused()
    {
        var payload = RandomNumberGenerator.GetBytes(64);
        // Size and hash are signed from the real payload. Flipping the low bit of the first served
        // byte keeps the size equal but changes the hash.
        var command = Command() with { ArtifactSizeBytes = payload.Length, ArtifactSHA256 = LocalInstallerHandoff.Hash(payload) };
        var served = payload.ToArray();
        served[0] ^= 1;
        var receipts = new List<JsonElement>();
        using var listener = Serve(Frame(key, command), served, receipts);
        var logger = new ErrorLogger();
        var service = new RemoteUpdateHostedService(paths, Coordinator(), logger);

        await service.StartAsync(default);
        // Polls every 100 ms, up to 100 times, for the two receipts before stopping the service.
        for (var waited = 0; Count(receipts) < 2 && waited < 100; waited++) await Task.Delay(100);
        await service.StopAsync(default);

        Assert.Equal(["pending", "failed"], receipts.Select(r => r.GetProperty("message").GetProperty("status").GetString()));
        Assert.All(receipts, r => Assert.Equal("node-1", r.GetProperty("nodeDeviceId").GetString()));
        Assert.Equal("failed", new LocalInstallerHandoff(paths).LoadRemoteState()!.Status);
        // The mismatched bytes are still stored as payload.zip in the command's work directory.
        Assert.Equal(served, File.ReadAllBytes(Path.Combine(VerifiedRemotePayload.WorkDirectory(paths, command.CommandId), "payload.zip")));
        Assert.Equal("edge.update.artifactMismatch", Assert.Single(logger.Errors).Message);
    }

    private static int Count(List<JsonElement> receipts)
    {
        // The server loop adds receipts on another thread, so reads take the same lock.
        lock (receipts) return receipts.Count;
    }

    private RemoteUpdateClient Client() => new(paths, new RemoteUpdateScope("deployment-1", "node-1"));

    /// <summary>
    /// The command's window opened a minute ago and closes an hour ahead, so it is currently valid.
    /// </summary>
    private static VerifiedRemoteCommand Command() => new(
        Guid.NewGuid().ToString(), "deployment-1", "node-1", "0190f3a0-0000-7000-8000-0000000000a0", "0190f3a0-0000-7000-8000-0000000000b0",
        "99.0.0", new string('c', 40), "0190f3a0-0000-7000-8000-0000000000f1", 1, new string('d', 64),
        DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddHours(1));

    private static byte[] Frame(ECDsa signer, VerifiedRemoteCommand command)
    {
        // The signature covers the exact serialized body bytes. Serializing the byte array puts
        // the body in the frame as base64.
        var body = JsonSerializer.SerializeToUtf8Bytes(command);
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            Command = body,
            Signature = signer.SignData(body, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence),
        });
    }

    /// <summary>
    /// A loopback control endpoint: the frame for "command", the payload for "artifact", and every
    /// receipt recorded.
    /// </summary>
    private HttpListener Serve(byte[] frame, byte[] payload, List<JsonElement> receipts)
    {
        // Binding to port 0 and stopping again yields a free loopback port for the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The client reads the server address from this file.
        File.WriteAllText(RemoteUpdateClient.ServerAddressPath(paths), $"http://127.0.0.1:{port}/\n");
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // Every request is expected to have a JSON body with message.type. Receipts are
                // stored whole so tests can check their status and node id.
                var body = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.InputStream);
                var type = body.GetProperty("message").GetProperty("type").GetString();
                if (type == "receipt")
                {
                    lock (receipts) receipts.Add(body);
                }

                // Any type other than command or artifact gets an empty response body.
                var content = type switch { "command" => frame, "artifact" => payload, _ => [] };
                await context.Response.OutputStream.WriteAsync(content);
                context.Response.Close();
            }
        });
        return listener;
    }

    private ProductionUpdateCoordinator Coordinator()
    {
        var logger = new StructuredLogger(StructuredLogFactory.FromAssembly(typeof(ProductionUpdateCoordinator).Assembly),
            new ProgramDataStructuredLogSink(paths.LogsDirectory));
        // The supervisor factory throws if invoked, and the manifest policy rejects every
        // signature.
        return new ProductionUpdateCoordinator(paths, new ModuleSupervisorRuntime(() => throw new InvalidOperationException()),
            new ModuleLaunchFailureReporter(logger), new RejectingReleaseManifestSignaturePolicy(), new PosCoreCommitReadinessChecker(new HttpClient()));
    }

    private sealed class ErrorLogger : ILogger<RemoteUpdateHostedService>
    {
        internal List<Exception> Errors { get; } = [];

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Only calls that carry an exception are kept, so the test checks the exception's
            // message, not the formatted log text.
            if (exception is not null) Errors.Add(exception);
        }
    }
}
