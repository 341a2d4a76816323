using System.IO.Compression;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Prirelix.Edge.Contracts.Control;
using Prirelix.Edge.Service;
using Prirelix.Edge.Service.ControlPipe;
using Prirelix.Edge.Service.Diagnostics;
using Prirelix.Edge.Service.Hosting;
using Prirelix.Edge.Service.Releases;
using Prirelix.Edge.Service.Updates;

namespace Prirelix.Edge.Tests.ServiceJobs;

/// <summary>
/// The service's jobs as the program composes them: a container filled by
/// Program.ConfigureServices over a data root of the test's own, and the control requests sent to
/// the composed dispatcher with the capability the pipe would have resolved for the caller.
/// </summary>
public sealed class ServiceJobsTests : IDisposable
{
    private const string ReleaseId = "01933b6e-8f00-7b3c-8d2e-4f6a8b0c1d2f";
    private readonly string root = Path.Combine(Path.GetTempPath(), "svcjobs-" + Guid.NewGuid().ToString("N"));
    private readonly MachineDataPaths paths;
    private readonly ServiceProvider provider;

    public ServiceJobsTests()
    {
        paths = MachineDataPaths.Create(root);
        var services = new ServiceCollection();
        Program.ConfigureServices(services, paths);
        provider = services.BuildServiceProvider();
    }

    public void Dispose()
    {
        provider.Dispose();
        if (Directory.Exists(root))
        {
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>
    /// With no active release the supervisor cannot be built, so every read answers a Viewer from
    /// the empty fallback snapshot: no modules, release not loaded, overall Unknown, journal Idle.
    /// </summary>
    [Theory]
    [InlineData("runtime.status.get", "overall_status", "\"Unknown\"")]
    [InlineData("runtime.modules.list", "modules", "[]")]
    [InlineData("runtime.release.get", "release_loaded", "false")]
    [InlineData("runtime.update.status", "update_state", "\"Idle\"")]
    [InlineData("runtime.diagnostics.summary", "healthy_module_count", "0")]
    [InlineData("runtime.events.subscribe", "generation", "0")]
    [InlineData("runtime.overview.get", "release_loaded", "false")]
    public async Task ReadOperationsAnswerAViewer(string operation, string property, string expected)
    {
        var response = await SendAsync(operation, "{}", ControlPipeClientCapability.Viewer);

        var payload = Ok(response);
        Assert.Equal(expected, payload.GetProperty(property).GetRawText());
        if (payload.TryGetProperty("build", out var build))
        {
            Assert.Equal("Prirelix.Edge.Service", build.GetProperty("component").GetString());
        }
    }

    /// <summary>
    /// Once stage-initial-release has recorded an active release, the live supervisor is built for
    /// its module set on the first read, with every module Stopped until the supervisor starts them.
    /// </summary>
    [Fact]
    public async Task ReadOperationsFollowTheActiveRelease()
    {
        using var fixture = new Releases.ReleaseFixture();
        try
        {
            await InitialReleaseStagingCommand.ExecuteAsync(paths, fixture.Install);
        }
        catch (Exception) when (!OperatingSystem.IsWindows())
        {
            // The DPAPI handoff after the release is recorded active is Windows-only.
        }

        var overview = Ok(await SendAsync("runtime.overview.get", "{}", ControlPipeClientCapability.Viewer));
        var modules = Ok(await SendAsync("runtime.modules.list", "{}", ControlPipeClientCapability.Viewer));
        var status = Ok(await SendAsync("runtime.status.get", "{}", ControlPipeClientCapability.Viewer));

        Assert.True(overview.GetProperty("release_loaded").GetBoolean());
        Assert.Equal(
            new ReleaseStateStore(paths.ActiveReleaseStatePath, paths.PreviousReleaseStatePath).LoadActive().State!.ReleaseId,
            overview.GetProperty("release_id").GetString());
        Assert.Equal("1.0.0", overview.GetProperty("release_version").GetString());
        string?[] ids = ["Prirelix.Edge.Backend", "Prirelix.Edge.Adapter.Windows"];
        Assert.Equal(ids, overview.GetProperty("modules").EnumerateArray().Select(module => module.GetProperty("module_id").GetString()));
        Assert.Equal(ids, modules.GetProperty("modules").EnumerateArray().Select(module => module.GetProperty("module_id").GetString()));
        Assert.All(modules.GetProperty("modules").EnumerateArray(), module => Assert.Equal("Stopped", module.GetProperty("state").GetString()));
        Assert.Equal("Degraded", status.GetProperty("overall_status").GetString());
        Assert.Equal(2, status.GetProperty("module_count").GetInt32());
    }

    /// <summary>
    /// Applied settings are written before the runtime restart. With no active release the restart
    /// finds no supervisor to build and fails the dispatch (the pipe server logs it as a connection
    /// failure), but the files keep the new values and the next read returns them.
    /// </summary>
    [Fact]
    public async Task SettingsAreAppliedThenReadBack()
    {
        var before = Ok(await SendAsync("runtime.settings.get", "{}", ControlPipeClientCapability.Viewer));
        Assert.Equal("0.0.0.0:6354", before.GetProperty("pos_core").GetProperty("http_address").GetString());

        var restart = await Assert.ThrowsAsync<InvalidOperationException>(
            () => SendAsync("runtime.settings.apply", Settings("https://license.prirelix.test"), ControlPipeClientCapability.Operator));

        Assert.Equal("edge.supervisor.noActiveRelease", restart.Message);
        var after = Ok(await SendAsync("runtime.settings.get", "{}", ControlPipeClientCapability.Viewer));
        Assert.Equal("Front-counter", after.GetProperty("pos_core").GetProperty("terminal_name").GetString());
        Assert.Equal("printers-front", after.GetProperty("windows_printers").GetProperty("instance_id").GetString());
    }

    /// <summary>
    /// Each refusal comes from a different link of the chain and leaves the data root as it was.
    /// </summary>
    [Theory]
    [InlineData("runtime.settings.apply", "Viewer", "FORBIDDEN")]
    [InlineData("runtime.settings.apply", "Operator", "INVALID_REQUEST")]
    [InlineData("runtime.release.rollback", "Administrator", "OPERATION_POLICY_BLOCKED")]
    [InlineData("runtime.release.apply-staged", "Administrator", "UPDATE_FAILED")]
    [InlineData("module.restart", "Operator", "INVALID_REQUEST")]
    [InlineData("runtime.shutdown", "Viewer", "OPERATION_NOT_IMPLEMENTED")]
    public async Task RefusalsAnswerTheirCode(string operation, string capability, string code)
    {
        var payload = operation switch
        {
            "runtime.settings.apply" => Settings("ftp://license.prirelix.test"),
            "runtime.release.apply-staged" => $$"""{"release_id":"{{ReleaseId}}"}""",
            "module.restart" => """{"module_id":" "}""",
            _ => "{}"
        };

        var response = await SendAsync(operation, payload, Enum.Parse<ControlPipeClientCapability>(capability));

        Assert.False(response.Ok);
        Assert.Null(response.Payload);
        Assert.Equal(code, response.Error!.Code);
        Assert.False(File.Exists(paths.PosEdgeConfigurationPath));
        Assert.False(File.Exists(paths.UpdateJournalPath));
    }

    [Fact]
    public async Task DiagnosticsCollectWritesTheBundle()
    {
        Directory.CreateDirectory(paths.LogsDirectory);
        File.WriteAllText(Path.Combine(paths.LogsDirectory, "Prirelix.Edge.Service.jsonl"), "{\"operation\":\"service.lifecycle\"}\n");

        var payload = Ok(await SendAsync("runtime.diagnostics.collect", "{}", ControlPipeClientCapability.Operator));

        var fileName = payload.GetProperty("file_name").GetString()!;
        Assert.Matches("^diagnostics-[0-9a-f]{32}\\.zip$", fileName);
        Assert.Equal(9, payload.GetProperty("included_sections").GetArrayLength());
        using var bundle = ZipFile.OpenRead(Path.Combine(paths.DiagnosticsDirectory, fileName));
        Assert.Equal(["diagnostics-manifest.json", "logs/Prirelix.Edge.Service.jsonl"], bundle.Entries.Select(entry => entry.FullName));
        using var manifest = JsonDocument.Parse(bundle.Entries[0].Open());
        Assert.Equal(payload.GetProperty("bundle_id").GetString(), manifest.RootElement.GetProperty("bundle_id").GetString());
    }

    /// <summary>
    /// An accepted envelope leaves one fixed record in the service log, never its text; an envelope
    /// with a field outside the contract or a fractional schema version is refused and logs nothing.
    /// </summary>
    [Theory]
    [InlineData("1", "", true)]
    [InlineData("1", ",\"user\":\"x\"", false)]
    [InlineData("1.5", "", false)]
    public async Task FrontendDiagnosticIsAcceptedOrRefused(string schemaVersion, string extraField, bool accepted)
    {
        var envelope = "{\"schemaVersion\":" + schemaVersion + ",\"type\":\"diagnostic\",\"level\":\"warn\",\"eventName\":\"ui.load\",\"source\":\"pos-web\",\"message\":\"card 4111\"" + extraField + "}";

        var response = await SendAsync(
            "runtime.diagnostics.frontend",
            JsonSerializer.Serialize(new FrontendDiagnosticsIngressPayloadV1(1, envelope)),
            ControlPipeClientCapability.Viewer);

        var log = Path.Combine(paths.LogsDirectory, "Prirelix.Edge.Service.jsonl");
        if (accepted)
        {
            Assert.True(Ok(response).GetProperty("accepted").GetBoolean());
            var line = Assert.Single(File.ReadAllLines(log));
            Assert.Contains("\"frontend.diagnostic\"", line);
            Assert.DoesNotContain("4111", line);
        }
        else
        {
            Assert.Equal("FRONTEND_DIAGNOSTIC_INVALID", response.Error!.Code);
            Assert.False(File.Exists(log));
        }
    }

    /// <summary>
    /// The host the no-verb run builds starts its hosted services in this order: lifecycle log,
    /// update recovery, control pipe, module supervisor, remote updates.
    /// </summary>
    [Fact]
    public void ServiceHostComposesEveryHostedServiceInStartOrder()
    {
        using var host = EdgeServiceHost.Build([], services => Program.ConfigureServices(services, paths));

        Assert.Equal(
            [typeof(EdgeServiceLifecycleEventLogger), typeof(UpdateRecoveryHostedService), typeof(ControlPipeServer), typeof(ModuleSupervisorHostedService), typeof(RemoteUpdateHostedService)],
            host.Services.GetServices<IHostedService>().Select(service => service.GetType()));
    }

    /// <summary>
    /// configure-remote-updates writes its scope only for an installation registered under this
    /// data root; the Windows-only verbs are recognised and stop at their Windows guard. Either way
    /// the exit code is 1 and the data root is left untouched.
    /// </summary>
    [Theory]
    [InlineData("configure-remote-updates", "deployment-1", "node-1")]
    [InlineData("configure-remote-updates", "deployment-1")]
    [InlineData("install-service")]
    [InlineData("install-host-task", "/tmp/Prirelix.Edge.Host.exe")]
    [InlineData("uninstall-updater-task")]
    public void VerbsThatCannotRunHereExitOneWithoutWriting(params string[] verb)
    {
        Assert.Equal(1, Program.Main(["--data-root", root, .. verb]));

        Assert.False(Directory.Exists(root));
    }

    private async Task<ControlResponseEnvelope> SendAsync(string operation, string payload, ControlPipeClientCapability capability)
    {
        using var document = JsonDocument.Parse(payload);
        var request = new ControlRequestEnvelope(1, "req-" + Guid.NewGuid().ToString("N"), operation, document.RootElement.Clone());
        var response = await provider.GetRequiredService<IControlRequestDispatcher>().DispatchAsync(request, capability, CancellationToken.None);
        Assert.Equal(request.RequestId, response.RequestId);
        return response;
    }

    private static JsonElement Ok(ControlResponseEnvelope response)
    {
        Assert.True(response.Ok, response.Error?.Code);
        return response.Payload!.Value;
    }

    private static string Settings(string licenseUrl) => JsonSerializer.Serialize(new RuntimeSettingsApplyRequestV1(
        "debug", string.Empty, string.Empty, false, "pos-sync-sender-main", 25, "2s", 100, 2, "30s", "5m", "10s",
        120, "3s", licenseUrl, "Front-counter", true, "pos-print-worker-main", "2s", "10s", "printers-front"));
}
