/*
 * Drives a real ModuleSupervisor over a temporary release directory of shell-script modules and a
 * provisioned data root. The harness serves as both the process and the job native API, and
 * LaunchSuspended is the launch function of ModuleActivationPipeline. LaunchSuspended resolves
 * each module through the service's own resolvers and launch plan. It then stores an unstarted
 * Process under a fresh fake handle and returns that handle as both the process and the thread
 * handle. ResumeThread later starts the child and records it in Started, and TerminateJob kills
 * every child assigned to the job and records it in Terminated. Token and suspended-process
 * creation throw, so only this seam is exercised.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Prirelix.Edge.Contracts.Releases;
using Prirelix.Edge.Service.Hosting;
using Prirelix.Edge.Service.Supervision;
using Prirelix.Edge.Service.Supervision.CrashEvidence;
using Prirelix.Edge.Service.Supervision.Orchestration;
using Prirelix.Edge.Service.Supervision.ProcessLaunch;
using Prirelix.Edge.Service.Supervision.Runtime;

namespace Prirelix.Edge.Tests.Supervision;

/// <summary>
/// Runs the supervisor through ModuleActivationPipeline's Func seam. Modules are shell scripts in a
/// release directory, resolved by the service's own execution-context resolvers and launch plan;
/// the native process and job APIs are doubles backed by real child processes: ResumeThread starts
/// the child, a job's TerminateJob kills what was assigned to it.
/// </summary>
internal sealed class SupervisionHarness : IWindowsProcessNativeApi, IWindowsJobNativeApi, IAsyncDisposable
{
    private readonly string root;
    /// <summary>
    /// Maps a fake handle to its child. Process and thread handles share one value, so ChildOf
    /// resolves either.
    /// </summary>
    private readonly ConcurrentDictionary<nint, Child> children = new();
    /// <summary>
    /// Maps a job's fake handle to the children assigned to it, in order of assignment.
    /// </summary>
    private readonly ConcurrentDictionary<nint, List<Child>> jobs = new();
    private readonly ITrustedModuleExecutionContextResolver resolver;
    /// <summary>
    /// One counter issues both process and job handles, starting at 1001, so a handle never appears
    /// in both dictionaries.
    /// </summary>
    private long nextHandle = 1000;

    internal SupervisionHarness(params (WindowsModuleV1 Module, string Script)[] modules)
    {
        root = Directory.CreateTempSubdirectory("edge-supervision-").FullName;
        string releaseDirectory = Path.Combine(root, "release");
        foreach ((WindowsModuleV1 module, string script) in modules)
        {
            string path = Path.Combine(releaseDirectory, module.Entrypoint);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The shebang line lets the script be executed directly as the entrypoint.
            File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
            // Owner read, write and execute is the least the launch needs to run the file itself.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        Paths = MachineDataPaths.Create(Path.Combine(root, "data"));
        // Provisioning creates the data tree on a machine; the modules' working directory is its
        // root.
        MachineDataProvisioning.Execute(Paths);

        // The registry is built from the same module definitions the scripts were written for, so
        // every entrypoint exists.
        Registry = ModuleRegistry.Create(new WindowsModuleSetV1(1, modules.Select(item => item.Module).ToArray()));
        resolver = new AdapterSessionExecutionContextResolver(
            new ReleaseModuleExecutionContextResolver(releaseDirectory, Paths),
            Paths);
        Time = new ScaledTimeProvider(10);
        // The supervisor's pipeline uses the same launch function and activator as Activate. It
        // also writes runtime state and crash evidence under the data root, where the tests read
        // them back.
        Supervisor = new ModuleSupervisor(
            Registry,
            new ModuleActivationPipeline(LaunchSuspended, new ModuleProcessActivator(this, this)),
            TimeSpan.FromMilliseconds(20),
            Time,
            stateStore: new RuntimeStateStore(Path.Combine(Paths.StateDirectory, "runtime-state.json")),
            crashEvidenceRecorder: new ModuleCrashEvidenceRecorder(Paths.LogsDirectory));
    }

    internal MachineDataPaths Paths { get; }

    internal ModuleRegistry Registry { get; }

    internal ScaledTimeProvider Time { get; }

    internal ModuleSupervisor Supervisor { get; }

    /// <summary>
    /// Each module start with the supervisor's clock reading at that moment.
    /// </summary>
    internal ConcurrentQueue<(string ModuleId, DateTimeOffset At)> Started { get; } = new();

    internal ConcurrentQueue<string> Terminated { get; } = new();

    /// <summary>
    /// The entrypoint bin/{id}.sh matches where the constructor writes each script. Health defaults
    /// to a process check and dependencies default to none.
    /// </summary>
    internal static WindowsModuleV1 Module(
        string id,
        string[]? dependencies = null,
        WindowsModuleHealthV1? health = null) =>
        new(
            id,
            "artifact-" + id,
            true,
            $"bin/{id}.sh",
            WindowsModulePoliciesV1.DataRootWorkingDirectory,
            health ?? new WindowsModuleProcessHealthV1(5, 1),
            new WindowsModuleShutdownV1("process-signal", 1),
            new WindowsModuleRestartV1("on-failure", 1, 8, 2, 600),
            dependencies ?? []);

    /// <summary>
    /// Builds a separate pipeline so a test can activate one module without the supervisor's start
    /// logic.
    /// </summary>
    internal ManagedModuleProcess Activate(string moduleId) =>
        new ModuleActivationPipeline(LaunchSuspended, new ModuleProcessActivator(this, this)).Activate(moduleId);

    internal string[] CrashEvidence()
    {
        string path = Path.Combine(Paths.LogsDirectory, "crash-evidence.jsonl");
        // Returns an empty array when no crash has been recorded yet.
        return File.Exists(path) ? File.ReadAllLines(path) : [];
    }

    private SuspendedModuleProcess LaunchSuspended(string moduleId)
    {
        // An unregistered module and a module whose context cannot be resolved both surface as
        // UnknownModule.
        if (!Registry.TryGet(moduleId, out WindowsModuleV1? module)
            || !resolver.TryResolve(module, out TrustedModuleExecutionContext context))
        {
            throw new ModuleProcessLaunchException(ModuleProcessLaunchFailureReason.UnknownModule);
        }

        ModuleProcessLaunchPlan plan = ModuleProcessLaunchPlan.Create(module, context);
        // Interlocked keeps handles unique when the supervisor launches modules concurrently.
        nint handle = (nint)Interlocked.Increment(ref nextHandle);
        // The Process is created but not started, which stands for the suspended state until
        // ResumeThread.
        children[handle] = new Child(moduleId, new Process { StartInfo = plan.CreateStartInfo() });
        return new SuspendedModuleProcess(
            this,
            new NativeSuspendedProcessHandles(
                new SafeKernelHandle(handle, ownsHandle: false),
                new SafeKernelHandle(handle, ownsHandle: false),
                0,
                0));
    }

    /// <summary>
    /// A handle the harness never issued throws KeyNotFoundException.
    /// </summary>
    private Child ChildOf(SafeKernelHandle handle) => children[handle.DangerousGetHandle()];

    public SafeKernelHandle OpenCurrentPrimaryToken() => throw new PlatformNotSupportedException();

    public SafeKernelHandle OpenProcessPrimaryToken(SafeKernelHandle processHandle) =>
        throw new PlatformNotSupportedException();

    public void VerifyToken(SafeKernelHandle tokenHandle, TokenVerificationRequirements requirements) =>
        throw new PlatformNotSupportedException();

    public SafeKernelHandle CreateRestrictedToken(SafeKernelHandle sourceTokenHandle, TokenRestrictionRequest request) =>
        throw new PlatformNotSupportedException();

    public NativeSuspendedProcessHandles CreateSuspendedProcess(
        SafeKernelHandle tokenHandle,
        SuspendedProcessCreationRequest request) =>
        throw new PlatformNotSupportedException();

    public void TerminateProcess(SafeKernelHandle processHandle) => ChildOf(processHandle).Kill();

    public bool WaitForExit(SafeKernelHandle processHandle, TimeSpan timeout) =>
        ChildOf(processHandle).WaitForExit(timeout);

    public uint GetExitCode(SafeKernelHandle processHandle) => ChildOf(processHandle).ExitCode;

    /// <summary>
    /// A job is only a list. Closing its handle does nothing, so children die only through
    /// TerminateJob, TerminateProcess or DisposeAsync.
    /// </summary>
    public SafeKernelHandle CreateJobWithKillOnClose()
    {
        nint handle = (nint)Interlocked.Increment(ref nextHandle);
        jobs[handle] = [];
        return new SafeKernelHandle(handle, ownsHandle: false);
    }

    public void AssignAndVerify(SafeKernelHandle jobHandle, SafeKernelHandle processHandle) =>
        jobs[jobHandle.DangerousGetHandle()].Add(ChildOf(processHandle));

    /// <summary>
    /// The start time is read from the scaled clock, so tests can compare it with crash-evidence
    /// timestamps.
    /// </summary>
    public void ResumeThread(SafeKernelHandle threadHandle)
    {
        Child child = ChildOf(threadHandle);
        child.Start();
        Started.Enqueue((child.ModuleId, Time.GetUtcNow()));
    }

    /// <summary>
    /// There is no console break here, so every stop falls back to ending the job.
    /// </summary>
    public bool TrySignalProcessGroup(uint processId) => false;

    /// <summary>
    /// Each assigned child is recorded before it is killed, so Terminated shows the order in which
    /// the supervisor ended the jobs.
    /// </summary>
    public void TerminateJob(SafeKernelHandle jobHandle, uint exitCode)
    {
        foreach (Child child in jobs[jobHandle.DangerousGetHandle()])
        {
            Terminated.Enqueue(child.ModuleId);
            child.Kill();
        }
    }

    /// <summary>
    /// The supervisor is disposed first. Any child still alive afterwards, including one never
    /// started, is then killed, and Kill does nothing for those not running.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Supervisor.DisposeAsync();
        foreach (Child child in children.Values)
        {
            child.Kill();
        }

        Directory.Delete(root, recursive: true);
    }

    /// <summary>
    /// Serializes Start, Kill and the exit-code read on one gate. The killed flag lets a child that
    /// was never started still report an exit.
    /// </summary>
    private sealed class Child(string moduleId, Process process)
    {
        private readonly object gate = new();
        private bool started;
        private bool killed;

        internal string ModuleId { get; } = moduleId;

        internal uint ExitCode
        {
            get
            {
                lock (gate)
                {
                    // A child that never started reports exit code 1.
                    return started ? (uint)process.ExitCode : 1;
                }
            }
        }

        internal void Start()
        {
            lock (gate)
            {
                process.Start();
                started = true;
            }
        }

        internal void Kill()
        {
            lock (gate)
            {
                killed = true;
                // Kill is skipped for a child not started or already exited. entireProcessTree
                // also ends anything the script spawned.
                if (started && !process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
        }

        internal bool WaitForExit(TimeSpan timeout)
        {
            lock (gate)
            {
                // A child that was never started counts as exited only once it has been killed;
                // otherwise it counts as still running.
                if (!started)
                {
                    return killed;
                }
            }

            // The wait happens outside the lock so Kill can take the gate while a waiter blocks.
            return process.WaitForExit(timeout);
        }
    }
}

/// <summary>
/// Runs the supervisor's clock ten times faster, so policy seconds pass in tenths of a second:
/// timers and delays fire early and elapsed and wall-clock time advance faster by the same factor.
/// </summary>
internal sealed class ScaledTimeProvider(int factor) : TimeProvider
{
    /// <summary>
    /// Wall-clock time and the raw timestamp are both captured at construction as the common
    /// origin.
    /// </summary>
    private readonly DateTimeOffset origin = TimeProvider.System.GetUtcNow();
    private readonly long originTimestamp = TimeProvider.System.GetTimestamp();

    /// <summary>
    /// Example: 0.5 real seconds after construction, GetUtcNow reads origin plus 5 seconds.
    /// </summary>
    public override DateTimeOffset GetUtcNow() =>
        origin + TimeProvider.System.GetElapsedTime(originTimestamp) * factor;

    /// <summary>
    /// Raw timestamps stay unscaled, but this frequency is a tenth of the system's. One real second
    /// of ticks therefore converts to 10 seconds in GetElapsedTime.
    /// </summary>
    public override long TimestampFrequency => TimeProvider.System.TimestampFrequency / factor;

    public override long GetTimestamp() => TimeProvider.System.GetTimestamp();

    /// <summary>
    /// A 1-second due time fires after 100 real milliseconds.
    /// </summary>
    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
        TimeProvider.System.CreateTimer(callback, state, Scale(dueTime), Scale(period));

    /// <summary>
    /// InfiniteTimeSpan passes through unchanged, because dividing it would give a negative span
    /// that is no longer the infinite sentinel.
    /// </summary>
    private TimeSpan Scale(TimeSpan value) => value == Timeout.InfiniteTimeSpan ? value : value / factor;
}
