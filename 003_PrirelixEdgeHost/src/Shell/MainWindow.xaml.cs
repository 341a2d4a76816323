using System.Windows;
using System.Windows.Input;
using Prirelix.Edge.Host.Shell.Display;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace Prirelix.Edge.Host.Shell;

/// <summary>
/// Shows the point-of-sale page, or the view model's native screen in its place. The window starts
/// full screen and F11 switches between full screen and a normal window.
/// </summary>
public partial class MainWindow : Window
{
    private EdgeHostDisplayMode displayMode;

    public MainWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        ApplyDisplayMode(EdgeHostDisplayMode.Fullscreen);
    }

    /// <summary>
    /// Brings the window back from the tray or from minimized, keeping the current display mode.
    /// </summary>
    internal void ShowAndActivate()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = displayMode == EdgeHostDisplayMode.Windowed ? WindowState.Normal : WindowState.Maximized;
        }

        Activate();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.F11)
        {
            ApplyDisplayMode(displayMode == EdgeHostDisplayMode.Windowed
                ? EdgeHostDisplayMode.Fullscreen
                : EdgeHostDisplayMode.Windowed);
            e.Handled = true;
        }

        base.OnPreviewKeyDown(e);
    }

    private void ApplyDisplayMode(EdgeHostDisplayMode mode)
    {
        displayMode = mode;
        // Restored first, so a borderless window maximizes over the taskbar.
        WindowState = WindowState.Normal;
        WindowStyle = mode == EdgeHostDisplayMode.Windowed ? WindowStyle.SingleBorderWindow : WindowStyle.None;
        WindowState = mode == EdgeHostDisplayMode.Windowed ? WindowState.Normal : WindowState.Maximized;
    }
}
