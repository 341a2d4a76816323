/*
 * Turns a NativeScreenState into the title and description of a native status screen, read from
 * the NativeScreenStrings resources in this assembly.
 */
using System.Globalization;
using System.Resources;

namespace Prirelix.Edge.Host.Shell;

public sealed record NativeScreenPresentation(NativeScreenState State, string Title, string Description);

internal static class NativeScreenCatalog
{
    private static readonly ResourceManager ResourceManager =
        new("Prirelix.Edge.Host.Resources.NativeScreenStrings", typeof(NativeScreenCatalog).Assembly);

    internal static NativeScreenPresentation Get(
        NativeScreenState state,
        CultureInfo? culture = null)
    {
        // Keys are the enum name plus a suffix, such as StartingPos.Title; a null culture makes
        // ResourceManager use the current UI culture.
        var key = state.ToString();
        return new NativeScreenPresentation(
            state,
            GetRequiredString(key + ".Title", culture),
            GetRequiredString(key + ".Description", culture));
    }

    /// <summary>
    /// A missing string throws with its key rather than yielding an empty screen.
    /// </summary>
    private static string GetRequiredString(string key, CultureInfo? culture) =>
        ResourceManager.GetString(key, culture) ??
        throw new InvalidOperationException("NATIVE_SCREEN_RESOURCE_MISSING:" + key);
}
