namespace Prirelix.Edge.Host.WebView;

/// <summary>
/// The message is the stable error code alone, so it can go to the operator log as is.
/// </summary>
internal sealed class WebView2BootstrapException : Exception
{
    public WebView2BootstrapException(string code, Exception innerException)
        : base(code, innerException)
    {
    }
}
