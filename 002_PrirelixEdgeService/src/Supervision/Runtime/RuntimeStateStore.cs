/*
 * Reads and writes the runtime state file at one fixed path, using RuntimeStateJson for the bytes.
 * Load turns a missing file into NotFound, and any read or parse failure into Corrupt, rather than
 * throwing. Save writes a uniquely named temporary file beside the target and then moves it over
 * the target, so the target holds either the previous or the new complete content.
 */
namespace Prirelix.Edge.Service.Supervision.Runtime;

/// <summary>
/// Persists UTF-8 snapshots with a process-local temporary file and an overwriting move.
/// </summary>
internal sealed class RuntimeStateStore
{
    private readonly string filePath;

    internal RuntimeStateStore(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        this.filePath = filePath;
    }

    internal RuntimeStateLoadResult Load()
    {
        byte[] bytes;
        try
        {
            // If the file disappears between this check and the read, the read throws and the
            // result is Corrupt, not NotFound.
            if (!File.Exists(filePath))
            {
                return RuntimeStateLoadResult.NotFound;
            }

            bytes = File.ReadAllBytes(filePath);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return RuntimeStateLoadResult.Corrupt;
        }

        try
        {
            return RuntimeStateLoadResult.Loaded(RuntimeStateJson.Deserialize(bytes));
        }
        catch (RuntimeStateStoreException)
        {
            return RuntimeStateLoadResult.Corrupt;
        }
    }

    internal void Save(RuntimeStateSnapshot snapshot)
    {
        // Serialization runs outside the try, so its MalformedJson exception propagates as it is
        // instead of becoming WriteFailure.
        byte[] bytes = RuntimeStateJson.Serialize(snapshot);
        string? directory = Path.GetDirectoryName(filePath);
        // The GUID suffix keeps concurrent saves from sharing a temporary file. Using the same
        // directory keeps the move on one volume.
        string tempPath = filePath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllBytes(tempPath, bytes);
            File.Move(tempPath, filePath, overwrite: true);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            // Deletion is attempted before rethrowing, so a failed write or move does not leave a
            // partial temporary file behind when deletion succeeds.
            TryDeleteTempFile(tempPath);
            throw new RuntimeStateStoreException(
                RuntimeStateStoreFailureReason.WriteFailure,
                exception);
        }
    }

    private static void TryDeleteTempFile(string tempPath)
    {
        try
        {
            File.Delete(tempPath);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            // The original persistence failure already describes the important recovery problem.
        }
    }

    private static bool IsFatal(Exception exception)
        => exception is OutOfMemoryException or StackOverflowException or
            AccessViolationException;
}
