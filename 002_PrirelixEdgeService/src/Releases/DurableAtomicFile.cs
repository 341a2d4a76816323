namespace Prirelix.Edge.Service.Releases;

/// <summary>
/// Same-volume renames that put a fully written file or directory in place as one step.
/// </summary>
internal static class DurableAtomicFile
{
    /// <summary>
    /// Moves an already flushed source file over the destination with File.Move and overwrite, a
    /// same-volume rename that is atomic on NTFS; the source is gone afterwards.
    /// </summary>
    internal static void Replace(string sourcePath, string destinationPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        File.Move(sourcePath, destinationPath, overwrite: true);
    }

    /// <summary>
    /// Renames a flushed directory to a destination that must not exist yet.
    /// </summary>
    internal static void MoveDirectory(string sourceDirectory, string destinationDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);
        Directory.Move(sourceDirectory, destinationDirectory);
    }

    /// <summary>
    /// Forces every file under the directory to the disk, so a later rename cannot expose
    /// unwritten contents after a power loss.
    /// </summary>
    internal static void FlushTree(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            // A write handle is needed for the flush to reach the disk; the contents are not
            // changed.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            stream.Flush(flushToDisk: true);
        }
    }
}
