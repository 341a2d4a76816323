/*
 * Keeps the POS page from being served from cache by clearing the profile's disk cache once, then
 * adding no-cache headers to every request matching the POS origin.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace Prirelix.Edge.Host.WebView;

internal static class WebViewCachePolicy
{
    internal const string CacheControlValue =
        "no-store, no-cache, must-revalidate, max-age=0";

    internal static async Task ConfigureAsync(CoreWebView2 coreWebView, Uri posUri)
    {
        ArgumentNullException.ThrowIfNull(coreWebView);
        ArgumentNullException.ThrowIfNull(posUri);

        await coreWebView.Profile.ClearBrowsingDataAsync(
            CoreWebView2BrowsingDataKinds.DiskCache);
        coreWebView.AddWebResourceRequestedFilter(
            CreateResourceFilter(posUri),
            CoreWebView2WebResourceContext.All);
        coreWebView.WebResourceRequested += OnWebResourceRequested;
    }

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

    private static void OnWebResourceRequested(
        object? sender,
        CoreWebView2WebResourceRequestedEventArgs e)
    {
        e.Request.Headers.SetHeader("Cache-Control", CacheControlValue);
        e.Request.Headers.SetHeader("Pragma", "no-cache");
    }
}
