/*
 * Tests for the desktop host shell, each driven against real host and service types on a fresh
 * temporary data root and a unique pipe name per test. The main test feeds a view model with
 * connection changes from a monitor watching the pipe. Those changes pass through a channel, so
 * the test applies them in order on its own thread. ServeService puts the service's own dispatcher
 * chain on that pipe, and disposing it takes the pipe away again. The other tests cover the
 * native-screen precedence, text catalogs, the operator log format, exception classification, the
 * single-instance mutex, the diagnostics client and the navigation allow-list.
 */
using System.Text.Json;
using System.Threading.Channels;
using Prirelix.Edge.Contracts.Control;
using Prirelix.Edge.Contracts.Diagnostics;
using Prirelix.Edge.Contracts.Runtime;
using Prirelix.Edge.Host.Shell;
using Prirelix.Edge.Host.Shell.ServiceConnection;
using Prirelix.Edge.Host.WebView;
using Prirelix.Edge.Service.ControlPipe;
using Prirelix.Edge.Service.ControlPipe.Restart;
using Prirelix.Edge.Service.ControlPipe.RuntimeOperations;
using Prirelix.Edge.Service.ControlPipe.StatusEvents;
using Prirelix.Edge.Service.Hosting;
using Prirelix.Edge.Service.Supervision.Runtime;
using Prirelix.Edge.Tests.Contracts;

namespace Prirelix.Edge.Tests.Host;

public sealed class HostShellTests : IDisposable
{
    /// <summary>
    /// Shared by host and service; ServeService copies it with another Component. Its version
    /// "1.2.3" is what the component list reports for both host and service.
    /// </summary>
    private static readonly BuildMetadata Build =
        new("Prirelix Edge", "Prirelix.Edge.Host", "1.2.3", new string('a', 40), DateTimeOffset.UnixEpoch, ".NET 10");

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own root, and Dispose
    /// removes it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("prirelix-host-").FullName;
    /// <summary>
    /// A GUID suffix keeps parallel tests and any leftover server from answering each other's
    /// clients.
    /// </summary>
    private readonly string pipeName = "prirelix-host-test-" + Guid.NewGuid().ToString("N");

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// One module, "pos-edge", in the state the test sets; the service turns it into the overall
    /// status.
    /// </summary>
    private sealed class OneModule : IEdgeRuntimeStatusProvider
    {
        /// <summary>
        /// Volatile because the test thread writes it while the pipe-serving task reads it in
        /// GetSnapshot.
        /// </summary>
        internal volatile ModuleRuntimeState State = ModuleRuntimeState.Healthy;

        /// <summary>
        /// A new snapshot on every call, so a change to State shows up in the very next status
        /// request the service answers.
        /// </summary>
        public EdgeRuntimeStatusSnapshot GetSnapshot() =>
            new(Build, DateTimeOffset.UtcNow, 1, false, [new EdgeModuleStatusSnapshot("pos-edge", true, State)]);
    }

    /// <summary>
    /// The service's own dispatchers for frontend diagnostics, status and overview, over a data
    /// root with no release.
    /// </summary>
    private ServedControlPipe ServeService(IEdgeRuntimeStatusProvider status, IStructuredLogSink? sink = null)
    {
        // Nothing is staged under root, which is why the POS server row later reports version
        // "unknown".
        var paths = MachineDataPaths.Create(root);
        // The `with` expression copies Build with only Component changed; without a sink the
        // records go to a throwaway memory sink.
        var logger = new StructuredLogger(new StructuredLogFactory(Build with { Component = "Prirelix.Edge.Service" }), sink ?? new MemorySink());
        // Nested outermost first: frontend diagnostics, then status events, then runtime
        // operations, with the unimplemented dispatcher as the innermost tail. The restart
        // coordinator here is the not-composed one.
        var chain = new FrontendDiagnosticsControlRequestDispatcher(logger, new StatusEventsControlRequestDispatcher(status,
            new RuntimeOperationsControlRequestDispatcher(
                new EdgeRuntimeOverviewProvider(status, paths, root),
                new EdgeRuntimeSettingsStore(paths),
                new NotComposedEdgeRuntimeRestartCoordinator(),
                new UnimplementedControlRequestDispatcher())));
        // The served pipe starts listening in its constructor, so the monitor can connect as soon
        // as this returns.
        return new ServedControlPipe(pipeName, chain);
    }

    /// <summary>
    /// Walks the monitor through Connecting and Unavailable with no server, then Connected while
    /// the module moves from Healthy to Degraded to Failed, then Unavailable again once the server
    /// is disposed.
    /// </summary>
    [Fact]
    public async Task ViewModelFollowsTheServiceThroughDownUpAndDown()
    {
        // Unbounded, so the TryWrite in the event handler never fails or blocks the monitor while
        // the test is busy asserting.
        var changes = Channel.CreateUnbounded<EdgeServiceConnectionChangedEventArgs>();
        var monitor = new EdgeServiceConnectionMonitor(pipeName, TimeSpan.FromMilliseconds(50));
        // Events are only queued here; the view model is changed solely in ScreenAt, on the test's
        // thread.
        monitor.ConnectionChanged += (_, change) => changes.Writer.TryWrite(change);
        var viewModel = new MainWindowViewModel(Build);
        // Without a ready web view, a Healthy status would still show StartingPos (see the
        // precedence test), so the page could never appear.
        viewModel.SetWebViewReady();
        using var stop = new CancellationTokenSource();
        // Not awaited here; the task runs until stop is cancelled at the end and then must fail
        // with cancellation.
        var running = monitor.RunAsync(stop.Token);

        // Applies changes in order until one in the given state (and overall status) arrives.
        async Task<NativeScreenState?> ScreenAt(EdgeServiceConnectionState state, string? overallStatus = null)
        {
            // Each wait gets its own 20-second limit, so a change that never comes throws
            // OperationCanceledException and fails the test rather than hanging it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            while (true)
            {
                var change = await changes.Reader.ReadAsync(timeout.Token);
                // Every change is applied, including ones skipped as not yet matching, so the view
                // model sees the same sequence a real window would.
                viewModel.ApplyServiceConnection(change);
                // A null overallStatus matches any status. Otherwise a Connected change still
                // carrying the old status is applied and passed over, so the wait goes on until
                // the new status arrives.
                if (change.State == state && (overallStatus is null || change.RuntimeStatus?.OverallStatus == overallStatus))
                {
                    // Null means no native screen is shown, that is, the web page is.
                    return viewModel.NativeScreen?.State;
                }
            }
        }

        // The first change, before any server exists, is Connecting, which shows the starting
        // screen.
        Assert.Equal(NativeScreenState.StartingPos, await ScreenAt(EdgeServiceConnectionState.Connecting));
        Assert.Equal(NativeScreenState.PosRuntimeUnavailable, await ScreenAt(EdgeServiceConnectionState.Unavailable));

        var modules = new OneModule();
        // Disposal at the end of this block cancels the serving loop and removes the pipe, which
        // the monitor later reports as Unavailable.
        await using (ServeService(modules))
        {
            Assert.Null(await ScreenAt(EdgeServiceConnectionState.Connected, "Healthy"));
            Assert.True(viewModel.IsWebViewVisible);
            // Host and service rows come from build metadata. The POS row takes its state from the
            // runtime status and has no release to report a version from.
            Assert.Equal(
                [("Edge host", "Healthy", "1.2.3"), ("Edge service", "Connected", "1.2.3"), ("POS server", "Healthy", "unknown")],
                viewModel.Components.Select(component => (component.Name, component.State, component.Version)));

            // Takes effect on the service's next snapshot; the Healthy changes already queued are
            // skipped by the status filter in ScreenAt.
            modules.State = ModuleRuntimeState.Degraded;
            Assert.Equal(NativeScreenState.PosRuntimeDegraded, await ScreenAt(EdgeServiceConnectionState.Connected, "Degraded"));
            Assert.Equal("Point of sale running with problems", viewModel.NativeScreen!.Title);
            Assert.False(viewModel.IsWebViewVisible);

            modules.State = ModuleRuntimeState.Failed;
            Assert.Equal(NativeScreenState.PosRuntimeUnavailable, await ScreenAt(EdgeServiceConnectionState.Connected, "Failed"));
            // Index 2 is the POS server row, in the order asserted above.
            Assert.True(viewModel.Components[2].IsFailed);
        }

        // Once the service is gone, the POS server row disappears and the service row shows
        // Unavailable.
        Assert.Equal(NativeScreenState.PosRuntimeUnavailable, await ScreenAt(EdgeServiceConnectionState.Unavailable));
        Assert.Equal(["Edge host", "Edge service"], viewModel.Components.Select(component => component.Name));
        Assert.Equal("Unavailable", viewModel.Components[1].State);

        // Ends the monitor loop; the next assertion requires that RunAsync then completes through
        // cancellation and not through some other error.
        await stop.CancelAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
    }

    /// <summary>
    /// An unavailable web view beats the connection, which beats the runtime status; the status is
    /// matched case-sensitively and only Healthy with a ready web view shows the page.
    /// </summary>
    [Theory]
    [InlineData(true, "Connected", "Healthy", true, NativeScreenState.WebViewUnavailable)]
    [InlineData(false, "Connected", "Healthy", false, NativeScreenState.StartingPos)]
    [InlineData(false, "Connected", "Unknown", true, NativeScreenState.StartingPos)]
    [InlineData(false, "Connected", "healthy", true, NativeScreenState.PosRuntimeUnavailable)]
    public void NativeScreenFollowsItsPrecedence(bool webViewUnavailable, string connection, string? overallStatus, bool webViewReady, NativeScreenState expected)
    {
        // Each row sets only the inputs it needs, and no row ever shows the page: IsWebViewVisible
        // stays false and a native screen is always shown.
        var viewModel = new MainWindowViewModel(Build);
        if (webViewReady)
        {
            // Row 1 sets ready and then unavailable, and unavailable still wins; row 2 leaves the
            // web view not ready, so even Healthy gives StartingPos.
            viewModel.SetWebViewReady();
        }

        if (webViewUnavailable)
        {
            viewModel.SetWebViewUnavailable();
        }

        // Builds a status only with the given overall status; row 3 uses "Unknown" and row 4 the
        // lowercase "healthy", which falls to PosRuntimeUnavailable.
        var status = overallStatus is null
            ? null
            : new RuntimeStatusPayloadV1(1, "2026-01-01T00:00:00Z", overallStatus, 1, new RuntimeBuildInfoV1("p", "c", "1", new string('a', 40), "t", "r"));
        // The connection state is given as a string in the data rows and parsed to the enum here.
        viewModel.ApplyServiceConnection(new(Enum.Parse<EdgeServiceConnectionState>(connection), status));

        // Compares with the catalog entry itself, so the title and description must match as well
        // as the state.
        Assert.Equal(NativeScreenCatalog.Get(expected), viewModel.NativeScreen);
        Assert.True(viewModel.IsNativeScreenVisible);
        Assert.False(viewModel.IsWebViewVisible);
    }

    /// <summary>
    /// Every native screen and every elevation outcome the settings window shows has its text, or
    /// showing it would throw.
    /// </summary>
    [Fact]
    public void EveryScreenAndSettingsOutcomeHasItsText()
    {
        // Enum.GetValues covers every member, so adding a screen state without catalog text fails
        // here.
        Assert.All(Enum.GetValues<NativeScreenState>(), state => Assert.False(string.IsNullOrWhiteSpace(NativeScreenCatalog.Get(state).Description)));
        // No result is checked: Get throws for a missing key, and Assert.All reports that
        // exception as a failure.
        Assert.All(Enum.GetValues<SettingsElevationFailure>(), failure => HostUiCatalog.Get("Settings." + failure));
    }

    [Fact]
    public void OperatorLogWritesOneKeyValueLinePerEntryAndRefusesUnsafeFields()
    {
        // The log file is placed under root, so the path read below sits inside the test's own
        // folder.
        var log = new EdgeHostOperatorLog(root);
        // FileNotFoundException is classified as EDGE_HOST_IO_FAILURE, which the first line's
        // pattern requires.
        log.Write("ERROR", "dispatcher.unhandled", "failed", EdgeHostExceptionPolicy.Classify(new FileNotFoundException()));
        log.Write("INFO", "host.start", "success");
        // An operation containing a space is refused, and so is a lowercase error code on the next
        // line.
        Assert.Throws<ArgumentException>(() => log.Write("ERROR", "two words", "failed"));
        Assert.Throws<ArgumentException>(() => log.Write("ERROR", "host.start", "failed", "not_upper"));

        var lines = File.ReadAllLines(Path.Combine(root, "Prirelix", "Edge", "logs", "Prirelix.Edge.Host.log"));
        // Exactly two lines prove that the refused writes left nothing behind. The first pattern
        // needs a round-trip timestamp with seven fraction digits and a zero offset, followed by
        // the key=value fields in a fixed order.
        Assert.Collection(
            lines,
            line => Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{7}\+00:00 \[ERROR\] component=edge-host operation=dispatcher\.unhandled result=failed error_code=EDGE_HOST_IO_FAILURE$", line),
            line => Assert.EndsWith(" [INFO] component=edge-host operation=host.start result=success", line));
    }

    /// <summary>
    /// Derived types take their base's code, so the order of the checks decides.
    /// </summary>
    [Theory]
    [InlineData(typeof(ObjectDisposedException), "EDGE_HOST_INVALID_OPERATION")]
    [InlineData(typeof(ArgumentNullException), "EDGE_HOST_INVALID_ARGUMENT")]
    [InlineData(typeof(PlatformNotSupportedException), "EDGE_HOST_NOT_SUPPORTED")]
    [InlineData(typeof(UnauthorizedAccessException), "EDGE_HOST_ACCESS_DENIED")]
    [InlineData(typeof(TimeoutException), "EDGE_HOST_UNEXPECTED_FAILURE")]
    public void UnhandledExceptionsAreClassified(Type exceptionType, string code) =>
        Assert.Equal(code, EdgeHostExceptionPolicy.Classify((Exception)Activator.CreateInstance(exceptionType, "x")!));

    /// <summary>
    /// A mutex name unique to this run keeps other runs and parallel tests from holding it.
    /// </summary>
    [Fact]
    public void SecondSingleInstanceGuardIsRefusedUntilTheFirstLetsGo()
    {
        string name = @"Local\Prirelix.Edge.Host.SingleInstance." + Guid.NewGuid().ToString("N");
        bool SecondCopyAcquires()
        {
            // A second copy is another process; another thread is the nearest here, since the
            // mutex is re-entrant on the thread that owns it.
            bool acquired = false;
            // Each call uses a new thread because the mutex lets its owning thread acquire it
            // again; `using` releases the second guard when the thread ends.
            var thread = new Thread(() =>
            {
                using var second = new SingleInstanceGuard(name);
                acquired = second.TryAcquire();
            });
            thread.Start();
            // Join makes sure `acquired` has been written before it is read.
            thread.Join();
            return acquired;
        }

        var first = new SingleInstanceGuard(name);
        Assert.True(first.TryAcquire());
        Assert.False(SecondCopyAcquires());
        // Disposing the first guard releases the mutex, so the next attempt from another thread
        // succeeds.
        first.Dispose();
        Assert.True(SecondCopyAcquires());
    }

    [Fact]
    public async Task FrontendDiagnosticsClientDeliversOneEnvelopeToTheService()
    {
        var sink = new MemorySink();
        await using var service = ServeService(new OneModule(), sink);
        var client = new NamedPipeFrontendDiagnosticsClient(pipeName);

        // A well-formed diagnostic envelope, which the service logs as accepted.
        client.Submit("""{"schemaVersion":1,"type":"diagnostic","level":"info","eventName":"pos.loaded","source":"pos-web","message":"ready"}""");
        // 8193 characters, one more than 8192; since only one record may appear, this submission
        // must not produce a log record.
        client.Submit(new string('x', 8193));

        // Polls up to 100 × 50 ms = 5 s for the first record to arrive from the service.
        for (int wait = 0; wait < 100 && sink.Lines.Count == 0; wait++)
        {
            await Task.Delay(50);
        }

        // A further 200 ms gives a second record, if one were written, time to appear before
        // Assert.Single checks the count.
        await Task.Delay(200);
        using var record = JsonDocument.Parse(Assert.Single(sink.Lines));
        Assert.Equal("webview.envelope", record.RootElement.GetProperty("action").GetString());
        Assert.Equal("accepted", record.RootElement.GetProperty("result").GetString());
    }
}

public sealed class WebViewPolicyTests
{
    [Theory]
    [InlineData("http://127.0.0.1:6354/pos/index.html", true)]
    [InlineData("http://LOCALHOST:6354/", true)]
    [InlineData("https://127.0.0.1:6354/", false)]
    [InlineData("http://127.0.0.1:6355/", false)]
    [InlineData("http://127.0.0.2:6354/", false)]
    [InlineData("http://user@127.0.0.1:6354/", false)]
    public void OnlyThePosOriginMayBeNavigated(string uri, bool allowed) =>
        Assert.Equal(allowed, WebViewNavigationPolicy.IsAllowedTopLevelNavigation(new Uri(uri)));
}
