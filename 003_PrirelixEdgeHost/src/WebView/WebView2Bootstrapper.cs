/*
 * Creates a WebView2 environment for the POS page, disables browser features and forwards page
 * messages to a diagnostics client. InitializeAsync runs in a fixed order: environment, core
 * creation, settings, cache policy, event handlers, then Source, so the first load is already
 * filtered. Navigation is limited by WebViewNavigationPolicy, popups and downloads are suppressed,
 * and permission requests are denied.
 */
using Prirelix.Edge.Host.Shell.ServiceConnection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Prirelix.Edge.Host.WebView;

internal sealed class WebView2Bootstrapper
{
    private readonly IFrontendDiagnosticsClient frontendDiagnosticsClient;

    /// <summary>
    /// The parameterless constructor uses a named-pipe diagnostics client; passing null to the
    /// other overload throws.
    /// </summary>
    internal WebView2Bootstrapper() : this(new NamedPipeFrontendDiagnosticsClient())
    {
    }

    internal WebView2Bootstrapper(IFrontendDiagnosticsClient frontendDiagnosticsClient)
    {
        this.frontendDiagnosticsClient = frontendDiagnosticsClient ??
            throw new ArgumentNullException(nameof(frontendDiagnosticsClient));
    }

    internal async Task InitializeAsync(WebView2 webView, WebView2BootstrapOptions options)
    {
        ArgumentNullException.ThrowIfNull(webView);
        ArgumentNullException.ThrowIfNull(options);

        // A WebView2BootstrapException is rethrown unchanged; any other exception is wrapped as
        // WEBVIEW_INITIALIZATION_FAILED, so callers catch one type.
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(
                options.BrowserExecutableFolder,
                options.UserDataFolder);
            await webView.EnsureCoreWebView2Async(environment);

            // A missing core raises WEBVIEW_INITIALIZATION_INCOMPLETE, which the outer catch then
            // wraps as WEBVIEW_INITIALIZATION_FAILED.
            var coreWebView = webView.CoreWebView2 ??
                throw new InvalidOperationException("WEBVIEW_INITIALIZATION_INCOMPLETE");
            Configure(coreWebView);
            await WebViewCachePolicy.ConfigureAsync(coreWebView, options.PosUri);

            coreWebView.NavigationStarting += OnNavigationStarting;
            coreWebView.NewWindowRequested += OnNewWindowRequested;
            coreWebView.DownloadStarting += OnDownloadStarting;
            coreWebView.PermissionRequested += OnPermissionRequested;
            coreWebView.WebMessageReceived += OnWebMessageReceived;
            // Setting Source last means the navigation filter and cache headers already apply to
            // the first load.
            webView.Source = options.PosUri;
        }
        catch (WebView2BootstrapException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new WebView2BootstrapException("WEBVIEW_INITIALIZATION_FAILED", exception);
        }
    }

    private static void Configure(CoreWebView2 coreWebView)
    {
        coreWebView.Settings.AreDevToolsEnabled = false;
        coreWebView.Settings.AreDefaultContextMenusEnabled = false;
        coreWebView.Settings.IsStatusBarEnabled = false;
    }

    private static void OnNavigationStarting(
        object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // A URI that fails to parse is cancelled just like a disallowed one.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) ||
            !WebViewNavigationPolicy.IsAllowedTopLevelNavigation(uri))
        {
            e.Cancel = true;
        }
    }

    private static void OnNewWindowRequested(
        object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marking it handled without supplying a NewWindow means no popup window is opened.
        e.Handled = true;
    }

    private static void OnDownloadStarting(
        object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        e.Cancel = true;
    }

    private static void OnPermissionRequested(
        object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        e.State = CoreWebView2PermissionState.Deny;
    }

    private void OnWebMessageReceived(
        object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Non-fatal failures are swallowed so a broken diagnostics channel cannot throw out of the
        // WebView event; a non-string message makes TryGetWebMessageAsString throw
        // ArgumentException, which lands here.
        try
        {
            frontendDiagnosticsClient.Submit(e.TryGetWebMessageAsString());
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
        }
    }

    private static bool IsFatal(Exception exception) => exception is
        OutOfMemoryException or StackOverflowException or AccessViolationException;
}
