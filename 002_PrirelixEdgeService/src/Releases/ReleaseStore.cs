using Prirelix.Edge.Service.Updates;

namespace Prirelix.Edge.Service.Releases;

/// <summary>
/// Typed failure of the release store; the message never carries a path.
/// </summary>
internal sealed class ReleaseStoreException : Exception
{
    public ReleaseStoreException(ReleaseStoreFailureReason reason, Exception? inner = null)
        : base("edge.release.storeFailure", inner)
    {
        Reason = reason;
    }

    internal ReleaseStoreFailureReason Reason { get; }
}

/// <summary>
/// Keeps one directory per release id under the releases directory. A release is built in a
/// staging directory beside them and becomes visible only when the whole directory is moved to
/// its id, so a reader never sees a half-written release.
/// </summary>
internal sealed class ReleaseStore : IReleaseGarbageCollectionStore, IReleaseDirectoryLookup
{
    private readonly string releasesDirectory;

    internal ReleaseStore(string releasesDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(releasesDirectory);
        this.releasesDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(releasesDirectory));
    }

    /// <summary>
    /// An id that is already stored is refused, so a committed release is never overwritten.
    /// </summary>
    internal string BeginStaging(string releaseId)
    {
        var releaseDirectory = ResolveRelease(releaseId);
        if (Directory.Exists(releaseDirectory))
        {
            throw new ReleaseStoreException(ReleaseStoreFailureReason.ReleaseAlreadyExists);
        }

        return CreateStagingDirectory();
    }

    /// <summary>
    /// A staging directory bound to no id, for rebuilding the evidence of a release that is
    /// already stored; it is only ever aborted.
    /// </summary>
    internal string BeginReconciliationStaging() => CreateStagingDirectory();

    /// <summary>
    /// Flushes the staged tree and moves it to its release id in one rename.
    /// </summary>
    internal void CommitStaging(string releaseId, string stagingDirectory)
    {
        var releaseDirectory = ResolveRelease(releaseId);
        var staging = ResolveStaging(stagingDirectory);
        if (!Directory.Exists(staging))
        {
            throw new ReleaseStoreException(ReleaseStoreFailureReason.StagingNotFound);
        }

        if (Directory.Exists(releaseDirectory))
        {
            throw new ReleaseStoreException(ReleaseStoreFailureReason.ReleaseAlreadyExists);
        }

        try
        {
            DurableAtomicFile.FlushTree(staging);
            DurableAtomicFile.MoveDirectory(staging, releaseDirectory);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new ReleaseStoreException(ReleaseStoreFailureReason.CommitFailure, exception);
        }
    }

    /// <summary>
    /// A staging directory that is already gone counts as aborted.
    /// </summary>
    internal void AbortStaging(string stagingDirectory)
    {
        var staging = ResolveStaging(stagingDirectory);
        try
        {
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new ReleaseStoreException(ReleaseStoreFailureReason.StagingFailure, exception);
        }
    }

    /// <summary>
    /// A malformed id is reported as not found, never as an error.
    /// </summary>
    public bool TryGetReleaseDirectory(string releaseId, out string releaseDirectory)
    {
        releaseDirectory = string.Empty;
        if (!ReleaseDirectoryName.IsValidReleaseId(releaseId))
        {
            return false;
        }

        var candidate = Path.Combine(releasesDirectory, releaseId);
        if (!Directory.Exists(candidate))
        {
            return false;
        }

        releaseDirectory = candidate;
        return true;
    }

    /// <summary>
    /// Staging directories and anything else not named like a release id are left out.
    /// </summary>
    public IReadOnlyList<string> ListReleaseIds()
    {
        if (!Directory.Exists(releasesDirectory))
        {
            return [];
        }

        return Directory.EnumerateDirectories(releasesDirectory)
            .Select(Path.GetFileName)
            .Where(ReleaseDirectoryName.IsValidReleaseId)
            .Order(StringComparer.Ordinal)
            .ToArray()!;
    }

    /// <summary>
    /// The release is first renamed to a staging name, so an interrupted delete leaves a staging
    /// leftover rather than a partial release under its id.
    /// </summary>
    public void DeleteRelease(string releaseId)
    {
        var releaseDirectory = ResolveRelease(releaseId);
        if (!Directory.Exists(releaseDirectory))
        {
            throw new ReleaseStoreException(ReleaseStoreFailureReason.ReleaseNotFound);
        }

        try
        {
            var doomed = Path.Combine(releasesDirectory, ReleaseDirectoryName.CreateStagingName());
            Directory.Move(releaseDirectory, doomed);
            Directory.Delete(doomed, recursive: true);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new ReleaseStoreException(ReleaseStoreFailureReason.DeleteFailure, exception);
        }
    }

    private string CreateStagingDirectory()
    {
        try
        {
            var staging = Path.Combine(releasesDirectory, ReleaseDirectoryName.CreateStagingName());
            Directory.CreateDirectory(staging);
            return staging;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new ReleaseStoreException(ReleaseStoreFailureReason.StagingFailure, exception);
        }
    }

    private string ResolveRelease(string releaseId)
    {
        if (!ReleaseDirectoryName.IsValidReleaseId(releaseId))
        {
            throw new ReleaseStoreException(ReleaseStoreFailureReason.InvalidReleaseId);
        }

        return Path.Combine(releasesDirectory, releaseId);
    }

    /// <summary>
    /// Only a direct child of the releases directory that carries a staging name is accepted.
    /// </summary>
    private string ResolveStaging(string stagingDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingDirectory);
        var staging = Path.TrimEndingDirectorySeparator(Path.GetFullPath(stagingDirectory));
        if (!string.Equals(Path.GetDirectoryName(staging), releasesDirectory, StringComparison.Ordinal) ||
            !Path.GetFileName(staging).StartsWith(ReleaseDirectoryName.StagingPrefix, StringComparison.Ordinal))
        {
            throw new ReleaseStoreException(ReleaseStoreFailureReason.PathEscapesStore);
        }

        return staging;
    }

    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
}
