/*
 * Runs either one administrative command and exits with 0 or 1, or builds and runs the long-lived
 * edge service host. Main tries commands in a fixed order, and the first parser that matches runs
 * its command and returns. Every command except the payload build runs after the machine data root
 * argument has been parsed out, and each gets the shared paths and the arguments that remain.
 * ConfigureServices wires singletons around those paths and one shared module supervisor runtime,
 * and nests the control request dispatchers into a chain. Non-fatal exceptions anywhere become
 * exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Prirelix.Edge.Contracts.Diagnostics;
using Prirelix.Edge.Contracts.Runtime;
using Prirelix.Edge.Service.ControlPipe;
using Prirelix.Edge.Service.ControlPipe.Diagnostics;
using Prirelix.Edge.Service.ControlPipe.RuntimeOperations;
using Prirelix.Edge.Service.ControlPipe.Restart;
using Prirelix.Edge.Service.ControlPipe.StatusEvents;
using Prirelix.Edge.Service.Diagnostics;
using Prirelix.Edge.Service.Hosting;
using Prirelix.Edge.Service.ObservedState;
using Prirelix.Edge.Service.Releases;
using Prirelix.Edge.Service.Updates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.Http;

namespace Prirelix.Edge.Service;

internal static class Program
{
    private const int SuccessExitCode = 0;
    private const int FailureExitCode = 1;

    public static int Main(string[] args)
    {
        // The payload build is checked before the machine data root is parsed, so it receives the
        // untouched arguments and never depends on that parse succeeding.
        if (args.Length > 0 && args[0] == "build-release-payload")
        {
            return ReleasePayloadBuildCommand.Execute(args);
        }

        MachineDataRootArgument machineDataRootArgument;
        try
        {
            // A parse failure returns 1 before any command or host runs; on success the root
            // argument is removed, and args is replaced so later parsers never see it.
            machineDataRootArgument = MachineDataRootArgument.Parse(args);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return FailureExitCode;
        }

        var machineDataPaths = machineDataRootArgument.Paths;
        args = machineDataRootArgument.RemainingArguments;
        if (args.Length > 0
            && args[0] == "configure-remote-updates")
        {
            try
            {
                // Exactly three arguments are needed: the command name and the two values that
                // become the RemoteUpdateScope, as in configure-remote-updates followed by a and
                // b, which gives args[1] = a and args[2] = b.
                if (args.Length != 3)
                {
                    return FailureExitCode;
                }

                // BaseDirectory normally ends in a separator, and trimming it makes GetParent
                // return the folder above the executable's folder rather than that folder itself;
                // if there is no parent, the null-forgiven FullName throws and the catch returns
                // 1.
                var installDirectory = Directory.GetParent(
                    Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory))!.FullName;
                // The registration check comes first, so if it throws, the remote scope is never
                // written and the exit code is 1.
                LocalInstallerHandoff.RequireRegisteredInstallation(machineDataPaths, installDirectory);
                new LocalInstallerHandoff(machineDataPaths)
                    .ConfigureRemoteScope(new RemoteUpdateScope(args[1], args[2]));
                return SuccessExitCode;
            }
            catch (Exception exception) when (!IsFatal(exception))
            {
                return FailureExitCode;
            }
        }

        if (WindowsServiceManagement.TryParseCommand(
            args,
            out var windowsServiceCommand))
        {
            try
            {
                // Environment.ProcessPath can be null, and the throw turns that case into exit
                // code 1 instead of passing null on.
                WindowsServiceManagement.Execute(
                    windowsServiceCommand,
                    Environment.ProcessPath
                        ?? throw new InvalidOperationException(),
                    machineDataPaths);
                return SuccessExitCode;
            }
            catch (Exception exception) when (!IsFatal(exception))
            {
                return FailureExitCode;
            }
        }

        // Unlike the service command, the parser supplies the executable path itself, and the
        // machine data paths are not passed.
        if (TaskSchedulerRegistration.TryParseCommand(
            args,
            out var taskSchedulerCommand,
            out var taskSchedulerExecutablePath))
        {
            try
            {
                TaskSchedulerRegistration.Execute(
                    taskSchedulerCommand,
                    taskSchedulerExecutablePath);
                return SuccessExitCode;
            }
            catch (Exception exception) when (!IsFatal(exception))
            {
                return FailureExitCode;
            }
        }

        if (BootstrapUpdaterTaskRegistration.TryParseCommand(
            args,
            out var bootstrapCommand,
            out var bootstrapExecutablePath))
        {
            try
            {
                BootstrapUpdaterTaskRegistration.Execute(
                    bootstrapCommand,
                    bootstrapExecutablePath);
                return SuccessExitCode;
            }
            catch (Exception exception) when (!IsFatal(exception))
            {
                return FailureExitCode;
            }
        }

        if (MachineDataProvisioning.TryParseCommand(args))
        {
            try
            {
                MachineDataProvisioning.Execute(machineDataPaths);
                return SuccessExitCode;
            }
            catch (Exception exception) when (!IsFatal(exception))
            {
                return FailureExitCode;
            }
        }

        if (InitialReleaseStagingCommand.TryParseCommand(
            args,
            out var initialReleaseSource))
        {
            try
            {
                // Main is synchronous, so the staging task is blocked on; GetAwaiter().GetResult()
                // rethrows the task's own exception rather than an AggregateException, so the
                // filter sees its real type.
                InitialReleaseStagingCommand.ExecuteAsync(
                        machineDataPaths,
                        initialReleaseSource)
                    .GetAwaiter()
                    .GetResult();
                return SuccessExitCode;
            }
            catch (Exception exception) when (!IsFatal(exception))
            {
                return FailureExitCode;
            }
        }

        // No command matched, so the remaining arguments go to the host; the host is built inside
        // Run, so a build exception also maps to exit code 1.
        return Run(() => EdgeServiceHost.Build(
            args,
            services => ConfigureServices(services, machineDataPaths)));
    }

    /// <summary>
    /// Overload for callers without a parsed root argument; it falls back to the default machine
    /// data paths.
    /// </summary>
    internal static void ConfigureServices(IServiceCollection services)
    {
        ConfigureServices(services, MachineDataPaths.CreateDefault());
    }

    internal static void ConfigureServices(
        IServiceCollection services,
        MachineDataPaths machineDataPaths)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(machineDataPaths);

        // Registering the same instance the factories below capture means anything resolving
        // MachineDataPaths sees the same paths as the closures.
        services.AddSingleton(machineDataPaths);
        services.AddSingleton<ModuleLaunchFailureReporter>();
        // The supervisor is created through a delegate, so creation is deferred; this one runtime
        // singleton is shared by the status provider, restart coordinator, update coordinator and
        // supervisor hosted service.
        services.AddSingleton(serviceProvider =>
            new ModuleSupervisorRuntime(() => LiveModuleSupervisorFactory.Create(
                machineDataPaths,
                serviceProvider.GetRequiredService<ModuleLaunchFailureReporter>())));
        // Build identity is read from this assembly's metadata.
        services.AddSingleton<IEdgeRuntimeStatusProvider>(serviceProvider =>
            new ModuleSupervisorEdgeRuntimeStatusProvider(
                BuildMetadataReader.Read(typeof(Program).Assembly),
                serviceProvider.GetRequiredService<ModuleSupervisorRuntime>()));
        // This ReleaseStateStore is separate from the one the diagnostics collector builds, though
        // both use the same two state paths.
        services.AddSingleton<IEdgeObservedStateProvider>(serviceProvider =>
            new EdgeObservedStateProvider(
                serviceProvider.GetRequiredService<IEdgeRuntimeStatusProvider>(),
                new ReleaseStateStore(
                    machineDataPaths.ActiveReleaseStatePath,
                    machineDataPaths.PreviousReleaseStatePath)));

        // Restart coordinator is backed by the module supervisor runtime.
        services.AddSingleton<IEdgeRuntimeRestartCoordinator>(serviceProvider =>
            ModuleSupervisorRestartCoordinator.ForRuntime(
                serviceProvider.GetRequiredService<ModuleSupervisorRuntime>()));
        services.AddSingleton(serviceProvider =>
            new UpdateJournalStore(machineDataPaths.UpdateJournalPath));
        services.AddSingleton<IUpdateStatusProvider>(serviceProvider =>
            new JournalUpdateStatusProvider(
                serviceProvider.GetRequiredService<UpdateJournalStore>()));
        // One HttpClient is created for the singleton, aimed at a fixed loopback port with a
        // five-second request timeout.
        services.AddSingleton<IPosCoreReadinessChecker>(_ =>
            new PosCoreCommitReadinessChecker(new HttpClient
            {
                BaseAddress = new Uri("http://127.0.0.1:6354/", UriKind.Absolute),
                Timeout = TimeSpan.FromSeconds(5)
            }));
        // The bootstrap coordinator is passed as a delegate, so it is resolved from the container
        // only when that delegate is called, not when this coordinator is built.
        services.AddSingleton(serviceProvider =>
            new ProductionUpdateCoordinator(
                machineDataPaths,
                serviceProvider.GetRequiredService<ModuleSupervisorRuntime>(),
                serviceProvider.GetRequiredService<ModuleLaunchFailureReporter>(),
                new RejectingReleaseManifestSignaturePolicy(),
                serviceProvider.GetRequiredService<IPosCoreReadinessChecker>(),
                bootstrap: () =>
                    serviceProvider.GetRequiredService<BootstrapUpdateCoordinator>()));
        // The interface maps to the concrete singleton, so the administrative dispatcher (via the
        // interface) and RemoteUpdateHostedService (via the concrete type) share one coordinator.
        services.AddSingleton<IProductionUpdateCoordinator>(serviceProvider =>
            serviceProvider.GetRequiredService<ProductionUpdateCoordinator>());
        services.AddSingleton<IBootstrapUpdaterBroker>(_ =>
            new TaskSchedulerBootstrapUpdaterBroker(
                BootstrapUpdaterTaskIdentity.ResolveExpectedExecutablePath()));
        // Takes the host's application lifetime from the container alongside the broker and the
        // state directory.
        services.AddSingleton(serviceProvider =>
            new BootstrapUpdateCoordinator(
                machineDataPaths.StateDirectory,
                serviceProvider.GetRequiredService<IBootstrapUpdaterBroker>(),
                serviceProvider.GetRequiredService<IHostApplicationLifetime>()));
        services.AddSingleton<EdgeRuntimeOverviewProvider>(serviceProvider =>
            new EdgeRuntimeOverviewProvider(
                serviceProvider.GetRequiredService<IEdgeRuntimeStatusProvider>(),
                serviceProvider.GetRequiredService<MachineDataPaths>()));
        services.AddSingleton<EdgeRuntimeSettingsStore>(serviceProvider =>
            new EdgeRuntimeSettingsStore(
                serviceProvider.GetRequiredService<MachineDataPaths>()));
        services.AddSingleton<IEdgeRuntimeDiagnosticsCollector>(serviceProvider =>
        {
            var paths = serviceProvider.GetRequiredService<MachineDataPaths>();
            return new FileSystemEdgeRuntimeDiagnosticsCollector(
                serviceProvider.GetRequiredService<IEdgeRuntimeStatusProvider>(),
                new ReleaseStateStore(
                    paths.ActiveReleaseStatePath,
                    paths.PreviousReleaseStatePath),
                paths.DiagnosticsDirectory,
                paths.LogsDirectory);
        });

        // The Generic Host starts hosted services in registration order, so these three start
        // before the supervisor and remote update services registered further down.
        services.AddHostedService<EdgeServiceLifecycleEventLogger>();
        services.AddHostedService<UpdateRecoveryHostedService>();
        services.AddHostedService<ControlPipeServer>();
        // Structured logs go to JSON and operator-text files in the logs
        // directory and to the Windows Event Log.
        services.AddSingleton(serviceProvider =>
        {
            // Sinks are composed in two layers: the JSON and operator-text file sinks are combined
            // first, then that pair is combined with the Windows Event Log sink.
            var paths = serviceProvider.GetRequiredService<MachineDataPaths>();
            var durableSink = new ProgramDataStructuredLogSink(paths.LogsDirectory);
            var operatorTextSink = new OperatorTextStructuredLogSink(paths.LogsDirectory);
            var jsonAndText = new JsonAndOperatorTextStructuredLogSink(
                durableSink,
                operatorTextSink);
            var eventLogSink = new WindowsEventLogStructuredLogSink();
            var sink = new ProgramDataAndEventLogStructuredSink(
                jsonAndText,
                eventLogSink);
            return new StructuredLogger(
                StructuredLogFactory.FromAssembly(typeof(Program).Assembly),
                sink);
        });
        // Each dispatcher takes the next one as its last argument, so authorization wraps all the
        // others and the unimplemented dispatcher is innermost; the maintenance executable path is
        // resolved beside this program's base directory.
        services.AddSingleton<IControlRequestDispatcher>(serviceProvider =>
            new AuthorizationControlRequestDispatcher(
                new FrontendDiagnosticsControlRequestDispatcher(
                    serviceProvider.GetRequiredService<StructuredLogger>(),
                    new StatusEventsControlRequestDispatcher(
                        serviceProvider.GetRequiredService<IEdgeRuntimeStatusProvider>(),
                        serviceProvider.GetRequiredService<IUpdateStatusProvider>(),
                        new RuntimeOperationsControlRequestDispatcher(
                            serviceProvider.GetRequiredService<EdgeRuntimeOverviewProvider>(),
                            serviceProvider.GetRequiredService<EdgeRuntimeSettingsStore>(),
                            serviceProvider.GetRequiredService<IEdgeRuntimeRestartCoordinator>(),
                            new ControlledRestartControlRequestDispatcher(
                                serviceProvider.GetRequiredService<IEdgeRuntimeRestartCoordinator>(),
                                new DiagnosticsCollectControlRequestDispatcher(
                                    serviceProvider.GetRequiredService<IEdgeRuntimeDiagnosticsCollector>(),
                                    new AdministrativeUpdateControlRequestDispatcher(
                                        serviceProvider.GetRequiredService<IProductionUpdateCoordinator>(),
                                        CreateReleaseCompatibilityTarget(),
                                        Path.Combine(
                                            AppContext.BaseDirectory,
                                            "Prirelix.Edge.Backend.SqliteMaintenance.exe"),
                                        new UnimplementedControlRequestDispatcher()))))))));
        // Registered through a factory as IHostedService so it receives the shared runtime; it
        // still takes its place in hosted-service start order after ControlPipeServer.
        services.AddSingleton<IHostedService>(serviceProvider =>
            new ModuleSupervisorHostedService(
                serviceProvider.GetRequiredService<ModuleSupervisorRuntime>()));
        services.AddSingleton<IHostedService>(serviceProvider =>
            new RemoteUpdateHostedService(
                machineDataPaths,
                serviceProvider.GetRequiredService<ProductionUpdateCoordinator>(),
                serviceProvider.GetRequiredService<ILogger<RemoteUpdateHostedService>>()));
    }

    /// <summary>
    /// Taking a builder delegate lets this method catch failures while building the host as well as
    /// while running it.
    /// </summary>
    internal static int Run(Func<IHost> buildHost)
    {
        ArgumentNullException.ThrowIfNull(buildHost);

        try
        {
            RunHostAsync(buildHost()).GetAwaiter().GetResult();
            return SuccessExitCode;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return FailureExitCode;
        }
    }

    private static async Task RunHostAsync(IHost host)
    {
        try
        {
            // When StartAsync throws BootstrapUpdateHandoffException, the host is stopped instead
            // of waited on, and Run returns 0; any other start exception propagates and Run
            // returns 1.
            var handoffAccepted = false;
            try
            {
                await host.StartAsync().ConfigureAwait(false);
            }
            catch (BootstrapUpdateHandoffException)
            {
                handoffAccepted = true;
            }
            if (handoffAccepted)
            {
                // StopAsync runs outside the catch block, so a failure while stopping propagates
                // as an ordinary exception.
                await host.StopAsync().ConfigureAwait(false);
            }
            else
            {
                await host.WaitForShutdownAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            // Disposal runs even when starting or stopping throws; async disposal is preferred
            // when the host supports it.
            if (host is IAsyncDisposable asyncDisposable)
            {
                await asyncDisposable.DisposeAsync().ConfigureAwait(false);
            }
            else
            {
                host.Dispose();
            }
        }
    }

    /// <summary>
    /// These three types are left out of every catch filter, so they propagate instead of becoming
    /// exit code 1.
    /// </summary>
    private static bool IsFatal(Exception exception)
    {
        return exception is OutOfMemoryException
            or StackOverflowException
            or AccessViolationException;
    }

    /// <summary>
    /// Builds the target that administrative updates are checked against: windows on amd64, this
    /// assembly's component version, the value 1, a set holding only "1", and every V1 host
    /// capability. The ordinal comparers make set lookups case-sensitive. Build metadata is read
    /// here again, separately from the read for the status provider.
    /// </summary>
    private static ReleaseCompatibilityTarget
        CreateReleaseCompatibilityTarget()
    {
        var build = BuildMetadataReader.Read(typeof(Program).Assembly);
        return new ReleaseCompatibilityTarget(
            "windows",
            "amd64",
            new ReleaseRuntimeCompatibility(
                null,
                build.ComponentVersion,
                1,
                new HashSet<string>(
                    new[] { "1" },
                    StringComparer.Ordinal),
                new HashSet<string>(
                    EdgeHostCapabilitiesV1.All,
                    StringComparer.Ordinal)));
    }
}
