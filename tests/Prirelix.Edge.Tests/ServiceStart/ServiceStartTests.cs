/*
 * Checks the service's start-up path. MachineDataRootArgument.Parse takes a --data-root option out
 * of the argument list, Program.Main runs or refuses a verb against that root, and the lifecycle
 * logger writes through the sinks Program.ConfigureServices composes. Each test gets its own root
 * under the temp directory, and Dispose deletes the root so no test sees another's files. A
 * refused data root must leave nothing on disk, so those tests check the candidate directories
 * after Main returns 1.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Prirelix.Edge.Contracts.Diagnostics;
using Prirelix.Edge.Service;
using Prirelix.Edge.Service.Diagnostics;
using Prirelix.Edge.Service.Hosting;

namespace Prirelix.Edge.Tests.ServiceStart;

public sealed class ServiceStartTests : IDisposable
{
    /// <summary>
    /// The root gets a random name so parallel runs never share a tree; nothing is created until a
    /// test writes there.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "svcstart-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root))
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void WithoutDataRootArgumentsPassThrough()
    {
        string[] args = ["install-service"];

        var parsed = MachineDataRootArgument.Parse(args);

        // Assert.Same checks reference identity: with no --data-root option, Parse hands back the
        // caller's own array rather than a copy.
        Assert.Same(args, parsed.RemainingArguments);
    }

    [Fact]
    public void DataRootIsTakenCaseInsensitivelyAndRemovedBeforeTheVerb()
    {
        // The option is spelled in mixed case and the path ends in a separator, yet both the
        // option and its value are removed, leaving only the verb.
        var parsed = MachineDataRootArgument.Parse(["--Data-Root", root + Path.DirectorySeparatorChar, "provision-machine-data"]);

        Assert.Equal(["provision-machine-data"], parsed.RemainingArguments);
    }

    [Fact]
    public void ProvisionMachineDataCreatesTheTree()
    {
        Assert.Equal(0, Program.Main(["--data-root", root, "provision-machine-data"]));

        var paths = MachineDataPaths.Create(root);
        // Directories lists every directory provisioning is expected to create under the root.
        Assert.All(paths.Directories, directory => Assert.True(Directory.Exists(directory), directory));
    }

    [Theory]
    [InlineData("--data-root", "{0}", "--data-root", "{0}-second", "provision-machine-data")]
    [InlineData("provision-machine-data", "--data-root")]
    [InlineData("--data-root", "svcstart-relative-root", "provision-machine-data")]
    public void RejectedDataRootExitsOneWithoutWriting(params string[] template)
    {
        // Each "{0}" becomes the root. The first case names two roots, the second gives the option
        // with no value, and the third gives a relative path, which has no placeholder and stays
        // as written.
        var args = template.Select(argument => string.Format(argument, root)).ToArray();

        // Parse throws for the argument list, and Main turns that failure into exit code 1 before
        // writing anything.
        Assert.Throws<ArgumentException>(() => MachineDataRootArgument.Parse(args));
        Assert.Equal(1, Program.Main(args));
        Assert.False(Directory.Exists(root));
        Assert.False(Directory.Exists(root + "-second"));
        // The relative root would resolve against the current working directory, so that is where
        // it is checked.
        Assert.False(Directory.Exists("svcstart-relative-root"));
    }

    [Fact]
    public async Task LifecycleRecordsLandInTheJsonAndOperatorTextLogsThroughTheComposedSinks()
    {
        var services = new ServiceCollection();
        Program.ConfigureServices(services, MachineDataPaths.Create(root));
        using var provider = services.BuildServiceProvider();
        // The logger is built directly over the container's StructuredLogger, so only its start
        // and stop records reach the log files.
        var lifecycle = new EdgeServiceLifecycleEventLogger(provider.GetRequiredService<StructuredLogger>());

        await lifecycle.StartAsync(CancellationToken.None);
        await lifecycle.StopAsync(CancellationToken.None);

        var logs = Path.Combine(root, "logs");
        var json = File.ReadAllLines(Path.Combine(logs, "Prirelix.Edge.Service.jsonl"))
            .Select(line => JsonDocument.Parse(line).RootElement)
            .ToArray();
        Assert.Equal(["start", "stop"], json.Select(record => record.GetProperty("action").GetString()));
        Assert.All(json, record =>
        {
            Assert.Equal("service.lifecycle", record.GetProperty("operation").GetString());
            Assert.Equal("INFO", record.GetProperty("level").GetString());
        });
        var text = File.ReadAllLines(Path.Combine(logs, "Prirelix.Edge.Service.log"));
        Assert.Equal(2, text.Length);
        // Both sinks carry the same correlation id, which ties each text line to its JSON record.
        Assert.Contains("[INFO] component=Prirelix.Edge.Service operation=service.lifecycle action=start result=success", text[0]);
        Assert.Contains(
            "correlation_id=" + json[0].GetProperty("correlation_id").GetString(),
            text[0]);
    }
}
