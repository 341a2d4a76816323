/*
 * Puts the host in the notification area with Open, Settings and Exit menu items, and turns
 * closing the main window into hiding it, so the host keeps running. TrayWindowLifecycle holds the
 * one flag that tells a user close apart from an exit. Exit sets that flag before shutting the
 * application down, so the Closing handler lets that close through. Settings is queued on the WPF
 * dispatcher.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;

namespace Prirelix.Edge.Host.Shell.Tray;

internal sealed class TrayIconService : IDisposable
{
    private readonly MainWindow window;
    private readonly Application application;
    private readonly Action openSettings;
    private readonly Icon applicationIcon;
    private readonly NotifyIcon icon;
    private readonly TrayWindowLifecycle lifecycle = new();
    private bool disposed;

    internal TrayIconService(MainWindow window, Application application, Action openSettings)
    {
        this.window = window ?? throw new ArgumentNullException(nameof(window));
        this.application = application ?? throw new ArgumentNullException(nameof(application));
        this.openSettings = openSettings ?? throw new ArgumentNullException(nameof(openSettings));

        var menu = new ContextMenuStrip();
        menu.Items.Add(HostUiCatalog.Get("Tray.Open"), null, (_, _) => ShowWindow());
        menu.Items.Add(HostUiCatalog.Get("Tray.Settings"), null, (_, _) => OpenSettings());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(HostUiCatalog.Get("Tray.Exit"), null, (_, _) => ExitHost());

        applicationIcon = LoadApplicationIcon();
        icon = new NotifyIcon
        {
            Icon = applicationIcon,
            Text = "Prirelix.Edge",
            ContextMenuStrip = menu,
            Visible = true
        };
        icon.DoubleClick += (_, _) => ShowWindow();
        // The handler stays subscribed until Dispose, and until then every close without a
        // requested exit is cancelled.
        window.Closing += OnWindowClosing;
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        window.Closing -= OnWindowClosing;
        // The icon is hidden before disposal so it leaves the notification area.
        icon.Visible = false;
        icon.Dispose();
        applicationIcon.Dispose();
    }

    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        if (lifecycle.OnWindowClosing() == TrayCloseAction.HideWindow)
        {
            e.Cancel = true;
            window.Hide();
        }
    }

    private void ShowWindow() => window.ShowAndActivate();

    private void OpenSettings()
    {
        // No settings window is queued once the dispatcher has begun shutting down.
        if (application.Dispatcher.HasShutdownStarted)
        {
            return;
        }

        application.Dispatcher.InvokeAsync(openSettings);
    }

    private void ExitHost()
    {
        // The flag is set before Shutdown so that any Closing raised during shutdown lets the
        // window close instead of hiding it.
        lifecycle.RequestExit();
        application.Shutdown();
    }

    private static Icon LoadApplicationIcon()
    {
        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath))
        {
            var extracted = Icon.ExtractAssociatedIcon(processPath);
            if (extracted is not null)
            {
                return extracted;
            }
        }

        // A clone is returned so that Dispose frees an icon this service owns rather than the
        // shared system icon.
        return (Icon)SystemIcons.Application.Clone();
    }
}

internal sealed class TrayWindowLifecycle
{
    private bool exitRequested;

    /// <summary>
    /// Every close becomes a hide until RequestExit is called, and nothing resets the flag.
    /// </summary>
    internal TrayCloseAction OnWindowClosing() =>
        exitRequested ? TrayCloseAction.ExitHost : TrayCloseAction.HideWindow;

    internal void RequestExit() => exitRequested = true;
}
