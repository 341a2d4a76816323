namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Resolves release ids to release directory paths.
/// </summary>
internal interface IReleaseDirectoryLookup
{
    /// <summary>
    /// Attempts to resolve a release directory path for the given release id.
    /// </summary>
    bool TryGetReleaseDirectory(string releaseId, out string releaseDirectory);
}
