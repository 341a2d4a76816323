namespace Prirelix.Edge.Host.WebView;

internal static class WebViewNavigationPolicy
{
    private const int PosHttpPort = 6354;

    internal static bool IsAllowedTopLevelNavigation(Uri uri)
    {
        return uri is not null &&
            uri.IsAbsoluteUri &&
            uri.Scheme == Uri.UriSchemeHttp &&
            uri.Port == PosHttpPort &&
            string.IsNullOrEmpty(uri.UserInfo) &&
            (uri.Host.Equals("127.0.0.1", StringComparison.Ordinal) ||
                uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));
    }
}
