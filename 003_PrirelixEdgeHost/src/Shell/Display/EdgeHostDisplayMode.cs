namespace Prirelix.Edge.Host.Shell.Display;

public enum EdgeHostDisplayMode
{
    /// <summary>
    /// Explicit values keep stored or configured modes stable if members are reordered or added.
    /// </summary>
    Windowed = 0,
    Fullscreen = 1,
    Kiosk = 2
}
