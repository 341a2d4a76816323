namespace Prirelix.Edge.Host.WebView;

/// <summary>
/// A null browser folder uses the installed Evergreen runtime; a null user data folder lets
/// WebView2 pick its default next to the executable.
/// </summary>
internal sealed record WebView2BootstrapOptions(
    Uri PosUri,
    string? BrowserExecutableFolder,
    string? UserDataFolder);
