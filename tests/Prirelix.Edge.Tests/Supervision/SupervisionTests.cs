/*
 * Runs the supervisor and its parts over SupervisionHarness. The tests cover dependency order on
 * start and stop, skipping a module whose dependency fails, restarts with doubling backoff up to a
 * crash storm, and the HTTP startup health gate against a local listener. They also cover restart
 * control operations through ModuleSupervisorRuntime, plus two edge cases built on
 * ScriptedProcess, a fake whose process has exited by its first wait. Crash-evidence lines and the
 * runtime state file are read back from the harness's data root.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Prirelix.Edge.Contracts.Control;
using Prirelix.Edge.Contracts.Releases;
using Prirelix.Edge.Service.ControlPipe;
using Prirelix.Edge.Service.ControlPipe.Restart;
using Prirelix.Edge.Service.Hosting;
using Prirelix.Edge.Service.Supervision.Health;
using Prirelix.Edge.Service.Supervision.Orchestration;
using Prirelix.Edge.Service.Supervision.ProcessLaunch;
using Prirelix.Edge.Service.Supervision.Runtime;
using static Prirelix.Edge.Tests.Supervision.SupervisionHarness;

namespace Prirelix.Edge.Tests.Supervision;

public sealed class SupervisionTests
{
    /// <summary>
    /// exec replaces the shell with sleep, so the tracked process is sleep itself, which outlasts
    /// each test until it is killed.
    /// </summary>
    private const string LongRunning = "exec /bin/sleep 30";

    [Fact]
    public async Task StartAllStartsDependenciesFirstAndStopAllStopsDependentsFirst()
    {
        // api needs cache and db, and cache needs db. That fixes the start order at db, cache,
        // api, and stopping reverses it.
        await using SupervisionHarness harness = new(
            (Module("api", ["cache", "db"]), LongRunning),
            (Module("cache", ["db"]), LongRunning),
            (Module("db"), LongRunning));

        ModuleSupervisorStartResult result = await harness.Supervisor.StartAllAsync(CancellationToken.None);
        await harness.Supervisor.StopAllAsync(CancellationToken.None);

        Assert.Equal(ModuleSupervisorReadiness.Healthy, result.Readiness);
        Assert.Equal(["db", "cache", "api"], harness.Started.Select(start => start.ModuleId));
        // TrySignalProcessGroup always fails in the harness, so every stop ends in TerminateJob
        // and shows up here.
        Assert.Equal(["api", "cache", "db"], harness.Terminated);
        RuntimeStateLoadResult saved = new RuntimeStateStore(
            Path.Combine(harness.Paths.StateDirectory, "runtime-state.json")).Load();
        // StopAllAsync leaves a runtime state file that records a clean shutdown.
        Assert.True(saved.Snapshot!.CleanShutdown);
        Assert.All(harness.Supervisor.CurrentStates().Values, state => Assert.Equal(ModuleRuntimeState.Stopped, state));
    }

    [Fact]
    public async Task ModuleWhoseRequiredDependencyFailsIsSkipped()
    {
        await using SupervisionHarness harness = new(
            (Module("db"), "exit 3"),
            (Module("api", ["db"]), LongRunning));

        ModuleSupervisorStartResult result = await harness.Supervisor.StartAllAsync(CancellationToken.None);

        Assert.Equal(ModuleStartupOutcomeKind.Failed, result["db"].Kind);
        // api is never launched, because its only dependency failed.
        Assert.Equal(ModuleStartupOutcomeKind.Skipped, result["api"].Kind);
        Assert.Equal(ModuleSupervisorReadiness.Failed, result.Readiness);
        // Two retries after backoff, then the crash storm limit of the policy ends the attempts.
        Assert.Equal(["db", "db", "db"], harness.Started.Select(start => start.ModuleId));
        JsonElement[] evidence = Evidence(harness);
        Assert.Equal(["Restart", "Restart", "CrashStormExceeded"], evidence.Select(entry => entry.GetProperty("decision").GetString()));
        Assert.All(evidence, entry => Assert.Equal("StartupStabilization", entry.GetProperty("phase").GetString()));
        Assert.All(evidence, entry => Assert.Equal(3, entry.GetProperty("exit_code").GetInt32()));
    }

    [Fact]
    public async Task ExitedModuleIsRestartedAfterBackoffUntilACrashStormFailsIt()
    {
        // The real one-second sleep is ten seconds on the scaled clock. The module is healthy at
        // startup, and each later exit counts as a Runtime-phase crash.
        await using SupervisionHarness harness = new((Module("worker"), "/bin/sleep 1\nexit 7"));
        // Continuations run asynchronously, so the test does not resume inside the supervisor's
        // event raise.
        TaskCompletionSource<string> failed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        harness.Supervisor.ModuleFailed += moduleId => failed.TrySetResult(moduleId);

        ModuleSupervisorStartResult result = await harness.Supervisor.StartAllAsync(CancellationToken.None);
        Assert.Equal(ModuleSupervisorReadiness.Healthy, result.Readiness);
        // The 30-second bound is real time and covers every backoff on the scaled clock.
        Assert.Equal("worker", await failed.Task.WaitAsync(TimeSpan.FromSeconds(30)));

        Assert.Equal(ModuleRuntimeState.Failed, harness.Supervisor.CurrentState("worker"));
        JsonElement[] evidence = Evidence(harness);
        Assert.Equal(["Restart", "Restart", "CrashStormExceeded"], evidence.Select(entry => entry.GetProperty("decision").GetString()));
        Assert.All(evidence, entry => Assert.Equal("Runtime", entry.GetProperty("phase").GetString()));
        Assert.All(evidence, entry => Assert.Equal(7, entry.GetProperty("exit_code").GetInt32()));
        // Backoff doubles from the policy's minimum, and each restart comes only after it (less the
        // system timer's millisecond granularity, which the 10x clock scales to a tenth of a second).
        double[] backoffs = evidence.Take(2).Select(entry => entry.GetProperty("backoff_seconds").GetDouble()).ToArray();
        Assert.Equal([1d, 2d], backoffs);
        DateTimeOffset[] starts = harness.Started.Select(start => start.At).ToArray();
        Assert.Equal(3, starts.Length);
        for (int restart = 0; restart < 2; restart++)
        {
            DateTimeOffset detected = evidence[restart].GetProperty("timestamp").GetDateTimeOffset();
            // Example: after a 1-second backoff, the next start must come at least 0.9 scaled
            // seconds after the crash was detected.
            Assert.True(starts[restart + 1] - detected >= TimeSpan.FromSeconds(backoffs[restart] - 0.1));
        }
    }

    [Theory]
    [InlineData(200, true)]
    [InlineData(503, false)]
    public async Task HttpHealthGateWaitsForALoopbackSuccessWithinTheStartupTimeout(int status, bool expectedReady)
    {
        // Binding port 0 picks a free port; the listener is stopped so HttpListener can take that
        // port.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using HttpListener listener = new();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers every request with the fixed status until the listener is disposed.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                context.Response.StatusCode = status;
                context.Response.Close();
            }
        });
        WindowsModuleHttpHealthV1 health = new($"http://127.0.0.1:{port}/health", 10, 1, 1, 60, 2);
        await using SupervisionHarness harness = new((Module("backend", health: health), LongRunning));
        using ManagedModuleProcess process = harness.Activate("backend");
        using ModuleStartupHealthGate gate = new(harness.Time);
        harness.Registry.TryGet("backend", out WindowsModuleV1? module);
        // The scaled TimestampFrequency makes GetElapsedTime read in scaled seconds.
        long startedAt = harness.Time.GetTimestamp();

        bool ready = await gate.WaitUntilReadyAsync(module!, process, CancellationToken.None);

        Assert.Equal(expectedReady, ready);
        // Ready only after the stabilization second; not ready only once the startup timeout is up.
        Assert.True(harness.Time.GetElapsedTime(startedAt) >= TimeSpan.FromSeconds(expectedReady ? 1 : 10));
    }

    [Fact]
    public async Task RestartOperationsReachTheRuntimesSupervisorAndAnUnknownModuleIsNotFound()
    {
        await using SupervisionHarness harness = new((Module("backend"), LongRunning));
        await using ModuleSupervisorRuntime runtime = new(() => harness.Supervisor);
        await runtime.StartAsync(CancellationToken.None);
        // Any operation the restart dispatcher does not handle falls through to
        // UnimplementedControlRequestDispatcher.
        ControlledRestartControlRequestDispatcher dispatcher = new(
            ModuleSupervisorRestartCoordinator.ForRuntime(runtime),
            new UnimplementedControlRequestDispatcher());

        ControlResponseEnvelope unknown = await Dispatch(dispatcher, "module.restart", """{"module_id":"Missing.Module"}""");
        ControlResponseEnvelope module = await Dispatch(dispatcher, "module.restart", """{"module_id":"backend"}""");
        ControlResponseEnvelope all = await Dispatch(dispatcher, "runtime.restart", "{}");

        Assert.False(unknown.Ok);
        Assert.Equal("MODULE_NOT_FOUND", unknown.Error!.Code);
        Assert.True(module.Ok);
        Assert.Equal("Healthy", module.Payload!.Value.GetProperty("state").GetString());
        Assert.True(all.Ok);
        Assert.Equal("Healthy", all.Payload!.Value.GetProperty("overall_status").GetString());
        // There are three starts: the initial one, the module restart and the runtime restart. The
        // unknown module starts nothing.
        Assert.Equal(3, harness.Started.Count);
    }

    /// <summary>
    /// A restart untracks the module and tracks its new process while a poll is still reporting
    /// the old one's exit; the poll removes only the entry it polled.
    /// </summary>
    [Fact]
    public void PollKeepsAProcessTrackedAgainWhileItRan()
    {
        ModuleHealthMonitor monitor = new();
        ScriptedProcess old = new();
        monitor.Track("backend", old.Managed());
        // The hook runs inside the poll's WaitForExit, so a restart lands while the poll is still
        // handling the old process.
        old.OnWaitForExit = () =>
        {
            monitor.Untrack("backend");
            monitor.Track("backend", new ScriptedProcess().Managed());
        };

        IReadOnlyList<ModuleHealthTransition> transitions = monitor.PollOnce();

        // The old process's exit is still reported once.
        Assert.Equal("backend", Assert.Single(transitions).ModuleId);
        // The entry added during the poll survives, because the poll removes only the entry it
        // polled.
        Assert.Equal(1, monitor.TrackedCount);
    }

    /// <summary>
    /// A suspended process that cannot be put in its job is outside kill-on-close, so the
    /// activator ends it itself.
    /// </summary>
    [Fact]
    public void ProcessThatCannotJoinItsJobIsTerminated()
    {
        // FailAssignment makes AssignAndVerify throw, as a failed job assignment does.
        ScriptedProcess process = new() { FailAssignment = true };
        SuspendedModuleProcess suspended = new(process, new NativeSuspendedProcessHandles(
            new SafeKernelHandle(1, ownsHandle: false), new SafeKernelHandle(2, ownsHandle: false), 1, 1));

        Assert.Throws<ModuleProcessLaunchException>(() => new ModuleProcessActivator(process, process).Activate(suspended));
        // The activator ends the process itself through TerminateProcess.
        Assert.True(process.Terminated);
    }

    private static ValueTask<ControlResponseEnvelope> Dispatch(
        ControlledRestartControlRequestDispatcher dispatcher,
        string operation,
        string payload) =>
        dispatcher.DispatchAsync(
            new ControlRequestEnvelope(1, Guid.NewGuid().ToString("D"), operation, JsonDocument.Parse(payload).RootElement),
            ControlPipeClientCapability.Operator,
            CancellationToken.None);

    /// <summary>
    /// Each line of crash-evidence.jsonl is parsed as one JSON record.
    /// </summary>
    private static JsonElement[] Evidence(SupervisionHarness harness) =>
        harness.CrashEvidence().Select(line => JsonDocument.Parse(line).RootElement).ToArray();

    /// <summary>
    /// A module process that has exited by its first check, after running the test's hook; its job
    /// assignment fails when asked to.
    /// </summary>
    private sealed class ScriptedProcess : IWindowsProcessNativeApi, IWindowsJobNativeApi
    {
        internal Action? OnWaitForExit { get; set; }

        internal bool FailAssignment { get; init; }

        internal bool Terminated { get; private set; }

        internal ManagedModuleProcess Managed() =>
            new(this, this, new SafeKernelHandle(1, ownsHandle: false), 1, ModuleProcessJob.Create(this));

        /// <summary>
        /// Runs the hook, then always reports the process as exited.
        /// </summary>
        public bool WaitForExit(SafeKernelHandle processHandle, TimeSpan timeout)
        {
            OnWaitForExit?.Invoke();
            return true;
        }

        /// <summary>
        /// The fixed exit code 7 is what the monitor reports for the exit.
        /// </summary>
        public uint GetExitCode(SafeKernelHandle processHandle) => 7;
        public void TerminateProcess(SafeKernelHandle processHandle) => Terminated = true;
        public SafeKernelHandle CreateJobWithKillOnClose() => new(3, ownsHandle: false);
        public void AssignAndVerify(SafeKernelHandle jobHandle, SafeKernelHandle processHandle)
        {
            if (FailAssignment)
            {
                // The native error code is fixed; it is part of the exception the activator must
                // handle.
                throw new WindowsJobNativeException(WindowsJobNativeFailureReason.JobAssignmentFailed, 5);
            }
        }

        public void ResumeThread(SafeKernelHandle threadHandle) { }
        public bool TrySignalProcessGroup(uint processId) => false;
        public void TerminateJob(SafeKernelHandle jobHandle, uint exitCode) { }
        public SafeKernelHandle OpenCurrentPrimaryToken() => throw new NotSupportedException();
        public SafeKernelHandle OpenProcessPrimaryToken(SafeKernelHandle processHandle) => throw new NotSupportedException();
        public void VerifyToken(SafeKernelHandle tokenHandle, TokenVerificationRequirements requirements) => throw new NotSupportedException();
        public SafeKernelHandle CreateRestrictedToken(SafeKernelHandle sourceTokenHandle, TokenRestrictionRequest request) => throw new NotSupportedException();
        public NativeSuspendedProcessHandles CreateSuspendedProcess(SafeKernelHandle tokenHandle, SuspendedProcessCreationRequest request) => throw new NotSupportedException();
    }
}
