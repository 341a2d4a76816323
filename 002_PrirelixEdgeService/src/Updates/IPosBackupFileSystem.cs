using System.IO;

namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Thin seam over the file system queries used by
/// <see cref="PosSafeBackupExecutor"/>.
/// </summary>
/// <remarks>
/// Abstracting these two queries (instead of calling <see cref="File"/> statically)
/// lets the reachability tests drive
/// <see cref="PosBackupFailureReason.ArtifactNotFound"/> and
/// <see cref="PosBackupFailureReason.ArtifactEmpty"/> directly without materializing
/// the real backup artifact. No other part of the system abstracts the file
/// system; this seam is scoped to this verifier.
/// </remarks>
internal interface IPosBackupFileSystem
{
    /// <summary>
    /// Whether <paramref name="path"/> refers to an existing file.
    /// </summary>
    bool FileExists(string path);

    /// <summary>
    /// The size in bytes of the file at <paramref name="path"/>.
    /// </summary>
    /// <exception cref="FileNotFoundException">The file does not exist.</exception>
    long GetFileSizeBytes(string path);
}
