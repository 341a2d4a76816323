namespace Prirelix.Edge.Host.WebView;

/// <summary>
/// The part of the cache policy that touches no WebView2 type.
/// </summary>
internal static partial class WebViewCachePolicy
{
    internal static string CreateResourceFilter(Uri posUri)
    {
        ArgumentNullException.ThrowIfNull(posUri);
        if (!posUri.IsAbsoluteUri)
        {
            throw new ArgumentException(
                "POS URI must be absolute.", nameof(posUri));
        }

        return posUri.GetLeftPart(UriPartial.Authority) + "/*";
    }
}
