/*
 * Keeps the active and the previous release selection in two checksummed JSON files. Paths are
 * checked and made absolute once, at construction. A load turns every non-fatal failure except a
 * missing file into Corrupt. A save writes the serialized state to a flushed temporary file beside
 * the target and then replaces the target with it. Write failures surface as
 * ReleaseStateStoreException with WriteFailure.
 */
using System.Security.Cryptography;

namespace Prirelix.Edge.Service.Releases;

/// <summary>
/// Raised for every state-store failure; callers branch on Reason.
/// </summary>
internal sealed class ReleaseStateStoreException : Exception
{
    public ReleaseStateStoreException(ReleaseStateStoreFailureReason reason, Exception? inner = null)
        : base("edge.release.stateStoreFailure", inner)
    {
        Reason = reason;
    }

    internal ReleaseStateStoreFailureReason Reason { get; }
}

/// <summary>
/// Holds the active and the previous release selection, one checksummed file each.
/// </summary>
internal sealed class ReleaseStateStore : IReleaseActivationStateReader
{
    private readonly string activeStatePath;
    private readonly string previousStatePath;
    /// <summary>
    /// All file access goes through this abstraction; the two-argument constructor uses
    /// Updates.UpdateJournalFileSystem.
    /// </summary>
    private readonly IReleaseStateFileSystem fileSystem;

    internal ReleaseStateStore(string activeStatePath, string previousStatePath)
        : this(activeStatePath, previousStatePath, new Updates.UpdateJournalFileSystem())
    {
    }

    internal ReleaseStateStore(string activeStatePath, string previousStatePath, IReleaseStateFileSystem fileSystem)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        // Relative paths, blank paths and paths with no file name (such as "C:\") throw
        // InvalidPath here, so Load and Save never see them.
        this.activeStatePath = RequireStatePath(activeStatePath);
        this.previousStatePath = RequireStatePath(previousStatePath);
        this.fileSystem = fileSystem;
    }

    public ReleaseActivationStateLoadResult LoadActive() => Load(activeStatePath);

    public ReleaseActivationStateLoadResult LoadPrevious() => Load(previousStatePath);

    internal void SaveActive(ReleaseActivationState state) => Save(activeStatePath, state);

    internal void SavePrevious(ReleaseActivationState state) => Save(previousStatePath, state);

    /// <summary>
    /// Unreadable, malformed and checksum-failing files are all Corrupt; only a missing file is
    /// NotFound.
    /// </summary>
    private ReleaseActivationStateLoadResult Load(string path)
    {
        try
        {
            // A missing file is NotFound and never Corrupt, so callers can tell "no selection yet"
            // from damage.
            if (!fileSystem.FileExists(path))
            {
                return ReleaseActivationStateLoadResult.NotFound;
            }

            return ReleaseActivationStateLoadResult.Loaded(ReleaseStateJson.Deserialize(fileSystem.ReadAllBytes(path)));
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            // Read errors and every ReleaseStateStoreException from Deserialize (malformed state,
            // checksum mismatch) end up here.
            return ReleaseActivationStateLoadResult.Corrupt;
        }
    }

    /// <summary>
    /// The new contents go to a flushed temporary file beside the target, which then replaces it,
    /// so a reader sees either the old or the new selection.
    /// </summary>
    private void Save(string path, ReleaseActivationState state)
    {
        var data = ReleaseStateJson.Serialize(state);
        var directory = Path.GetDirectoryName(path)!;
        // For the target "C:\state\active.json" this gives "C:\state\.active-" plus 32 random
        // lowercase hex digits plus ".tmp". It sits in the same directory, so the replace is a
        // same-volume rename.
        var temporary = Path.Combine(directory, "." + Path.GetFileNameWithoutExtension(path) + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() + ".tmp");
        try
        {
            // Creating the directory first lets the very first save succeed on a fresh machine.
            fileSystem.CreateDirectory(directory);
            fileSystem.WriteAllBytesDurably(temporary, data);
            fileSystem.ReplaceFileAtomically(temporary, path);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            // An invalid release id fails in Serialize, before this try, so it keeps its
            // InvalidState reason.
            throw new ReleaseStateStoreException(ReleaseStateStoreFailureReason.WriteFailure, exception);
        }
        finally
        {
            // Errors from this cleanup are swallowed, so they never hide the save's own result or
            // exception.
            try { fileSystem.DeleteFile(temporary); }
            catch (Exception exception) when (!IsFatal(exception)) { }
        }
    }

    private static string RequireStatePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            throw new ReleaseStateStoreException(ReleaseStateStoreFailureReason.InvalidPath);
        }

        var full = Path.GetFullPath(path);
        if (string.IsNullOrEmpty(Path.GetDirectoryName(full)) || string.IsNullOrEmpty(Path.GetFileName(full)))
        {
            throw new ReleaseStateStoreException(ReleaseStateStoreFailureReason.InvalidPath);
        }

        return full;
    }

    /// <summary>
    /// Only these three exception types pass through the store's catch filters; every other
    /// exception is handled.
    /// </summary>
    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
}
