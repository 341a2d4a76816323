using System.Windows;
using System.Windows.Threading;
using Prirelix.Edge.Contracts.Runtime;
using Prirelix.Edge.Host.Shell;
using Prirelix.Edge.Host.Shell.ServiceConnection;
using Prirelix.Edge.Host.Shell.Settings;
using Prirelix.Edge.Host.Shell.Tray;
using Prirelix.Edge.Host.WebView;
using Application = System.Windows.Application;

namespace Prirelix.Edge.Host;

/// <summary>
/// Starts the kiosk shell: one instance per logon session, the main window with the point-of-sale
/// page, the tray icon and the service status follower. Closing the window only hides it; the tray's
/// Exit ends the process.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The only origin WebViewNavigationPolicy lets the page load.
    /// </summary>
    private static readonly Uri PosUri = new("http://127.0.0.1:6354/");
    private readonly EdgeHostOperatorLog operatorLog;
    private readonly CancellationTokenSource stopping = new();
    private TrayIconService? tray;

    private App(EdgeHostOperatorLog operatorLog)
    {
        this.operatorLog = operatorLog;
        DispatcherUnhandledException += OnDispatcherUnhandledException;
    }

    [STAThread]
    public static int Main(string[] args)
    {
        // The elevated settings helper is decided before anything else: it shows no window and
        // takes no single-instance guard, because the user's own host is already running.
        if (ElevatedSettingsApplyMode.TryRun(args, out int helperExitCode))
        {
            return helperExitCode;
        }

        // Disposed on this thread when Main returns, as ReleaseMutex requires.
        using var guard = new SingleInstanceGuard(EdgeHostIdentity.SingleInstanceMutexName);
        if (!guard.TryAcquire())
        {
            return EdgeHostExceptionPolicy.AlreadyRunningExitCode;
        }

        var operatorLog = new EdgeHostOperatorLog();
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            LogFailure(operatorLog, "host.unhandled", (Exception)e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) => LogFailure(operatorLog, "task.unobserved", e.Exception);
        var app = new App(operatorLog);
        app.InitializeComponent();
        return app.Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var viewModel = new MainWindowViewModel(BuildMetadataReader.Read(typeof(App).Assembly));
        var window = new MainWindow(viewModel);
        tray = new TrayIconService(window, this, OpenSettings);
        window.Show();

        var monitor = new EdgeServiceConnectionMonitor();
        monitor.ConnectionChanged += (_, change) => Dispatcher.InvokeAsync(() => viewModel.ApplyServiceConnection(change));
        _ = monitor.RunAsync(stopping.Token);

        try
        {
            // The profile lives per user, because the install folder is not writable for users.
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Prirelix", "Edge", "WebView2");
            await new WebView2Bootstrapper().InitializeAsync(window.WebView, new WebView2BootstrapOptions(PosUri, null, userDataFolder));
            viewModel.SetWebViewReady();
        }
        catch (WebView2BootstrapException exception)
        {
            operatorLog.Write("ERROR", "webview.initialize", "failed", exception.Message);
            viewModel.SetWebViewUnavailable();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        stopping.Cancel();
        tray?.Dispose();
        base.OnExit(e);
    }

    private void OpenSettings() => new SettingsWindow().Show();

    /// <summary>
    /// A fatal exception is left unhandled so the process ends; any other ends the host with the
    /// unhandled-exception exit code.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        LogFailure(operatorLog, "dispatcher.unhandled", e.Exception);
        if (EdgeHostExceptionPolicy.IsFatal(e.Exception))
        {
            return;
        }

        e.Handled = true;
        Shutdown(EdgeHostExceptionPolicy.UnhandledExceptionExitCode);
    }

    private static void LogFailure(EdgeHostOperatorLog operatorLog, string operation, Exception exception) =>
        operatorLog.Write("ERROR", operation, "failed", EdgeHostExceptionPolicy.Classify(exception));
}
