namespace Prirelix.Edge.Host.Shell.Tray;

/// <summary>
/// The two choices when the window is closed: keep the host running hidden, or end the process.
/// </summary>
internal enum TrayCloseAction
{
    HideWindow,
    ExitHost
}
