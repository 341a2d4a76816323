/*
 * Builds everything the supervisor needs to run one release. Create looks up the active release in
 * the state store and hands its id to CreateForRelease. That method finds the release directory
 * and builds the module registry from the release's module-set file. It then wires the launcher,
 * the activation pipeline and the supervisor around that one registry.
 */
using Prirelix.Edge.Contracts.Releases;
using Prirelix.Edge.Service.Diagnostics;
using Prirelix.Edge.Service.Releases;
using Prirelix.Edge.Service.Supervision;
using Prirelix.Edge.Service.Supervision.CrashEvidence;
using Prirelix.Edge.Service.Supervision.Orchestration;
using Prirelix.Edge.Service.Supervision.ProcessLaunch;
using Prirelix.Edge.Service.Supervision.Runtime;

namespace Prirelix.Edge.Service.Hosting;

/// <summary>
/// Builds the live supervisor of one release: the module set from its release directory, each
/// module launched under a restricted token into a kill-on-close job, with runtime state and
/// crash evidence kept in the machine data tree.
/// </summary>
internal static class LiveModuleSupervisorFactory
{
    /// <summary>
    /// Resolved under the data tree's state directory, next to the release state files.
    /// </summary>
    private const string RuntimeStateFileName = "runtime-state.json";
    private static readonly TimeSpan HealthPollInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Throws when no active release is recorded, so a supervisor never starts an unknown module
    /// set.
    /// </summary>
    internal static ModuleSupervisor Create(MachineDataPaths paths, ModuleLaunchFailureReporter reporter)
    {
        // The reporter is not checked here; CreateForRelease checks it after the release state has
        // been loaded.
        ArgumentNullException.ThrowIfNull(paths);
        ReleaseActivationStateLoadResult active = new ReleaseStateStore(
            paths.ActiveReleaseStatePath,
            paths.PreviousReleaseStatePath).LoadActive();
        // Any outcome other than Loaded, or a Loaded result without a state, counts as having no
        // active release.
        if (active.Outcome != ReleaseActivationStateLoadOutcome.Loaded || active.State is null)
        {
            // The message is a stable key rather than readable text, in the same form as the other
            // errors of this class.
            throw new InvalidOperationException("edge.supervisor.noActiveRelease");
        }

        return CreateForRelease(paths, reporter, active.State.ReleaseId);
    }

    internal static ModuleSupervisor CreateForRelease(
        MachineDataPaths paths,
        ModuleLaunchFailureReporter reporter,
        string releaseId)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(reporter);
        ArgumentException.ThrowIfNullOrWhiteSpace(releaseId);
        // The release id must resolve to a directory in the releases store. If it does not, the
        // method throws here, before any module file is read.
        if (!new ReleaseStore(paths.ReleasesDirectory).TryGetReleaseDirectory(
                releaseId,
                out string? releaseDirectory))
        {
            throw new InvalidOperationException("edge.supervisor.releaseNotFound");
        }

        // The module set is read from the chosen release's own directory, and File.ReadAllBytes
        // throws if that file is absent.
        ModuleRegistry registry = ModuleRegistry.Create(ReleaseContractJson.DeserializeModuleSet(
            File.ReadAllBytes(Path.Combine(releaseDirectory, ReleaseContentLayout.ModuleSetFileName))));
        // A single native API instance is shared by the restricted process factory and the
        // activator.
        WindowsProcessNativeApi processNativeApi = new();
        // The execution context comes from the release resolver wrapped by the adapter-session
        // resolver, and both receive the same data paths.
        ModuleProcessLauncher launcher = new(
            registry,
            new WindowsServiceProcessSecurityBoundary(),
            new InstallerModuleSecurityIdentityResolver(),
            new AdapterSessionExecutionContextResolver(
                new ReleaseModuleExecutionContextResolver(releaseDirectory, paths),
                paths),
            new WindowsRestrictedProcessFactory(processNativeApi));
        ModuleActivationPipeline pipeline = new(
            launcher,
            new ModuleProcessActivator(processNativeApi, new WindowsJobNativeApi()));
        // The supervisor receives the same registry as the launcher, so both work from the same
        // module list.
        return new ModuleSupervisor(
            registry,
            pipeline,
            HealthPollInterval,
            stateStore: new RuntimeStateStore(Path.Combine(paths.StateDirectory, RuntimeStateFileName)),
            crashEvidenceRecorder: new ModuleCrashEvidenceRecorder(paths.LogsDirectory),
            launchFailureReporter: reporter);
    }
}
