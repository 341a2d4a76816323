namespace Prirelix.Edge.Host.Shell;

internal static class EdgeHostIdentity
{
    internal const string ApplicationName = "Prirelix.Edge.Host";
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session, so each signed-in user
    /// session can run its own instance.
    /// </summary>
    internal const string SingleInstanceMutexName = @"Local\Prirelix.Edge.Host.SingleInstance";
}
