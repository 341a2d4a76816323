namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Provides the current update state.
/// </summary>
internal interface IUpdateStatusProvider
{
    /// <summary>
    /// Returns the current update state string.
    /// </summary>
    string GetCurrentState();
}
