using System.Resources;

namespace Prirelix.Edge.Host.Shell;

/// <summary>
/// Shell text from the HostUiStrings resources. Fixed keys are required; component and state names
/// come from the service and fall back to the raw name when no text exists for them.
/// </summary>
internal static class HostUiCatalog
{
    /// <summary>
    /// Case is ignored because state codes arrive both lowercase ("healthy") and PascalCase
    /// ("Connected", "RestartBackoff").
    /// </summary>
    private static readonly ResourceManager ResourceManager =
        new("Prirelix.Edge.Host.Resources.HostUiStrings", typeof(HostUiCatalog).Assembly) { IgnoreCase = true };

    internal static string Get(string key) =>
        ResourceManager.GetString(key) ??
        throw new InvalidOperationException("HOST_UI_RESOURCE_MISSING:" + key);

    internal static string ComponentName(string component) =>
        ResourceManager.GetString("Component." + component) ?? component;

    internal static string StateName(string stateCode) =>
        ResourceManager.GetString("State." + stateCode) ?? stateCode;
}
