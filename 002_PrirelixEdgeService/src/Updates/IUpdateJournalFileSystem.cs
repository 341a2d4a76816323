using System.IO;

namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Thin seam over the few file system operations <see cref="UpdateJournalStore"/> needs.
/// </summary>
/// <remarks>
/// Abstracting these instead of calling <see cref="File"/> statically lets the reachability tests
/// drive the <see cref="UpdateJournalFailureReason.WriteFailure"/> and
/// <see cref="UpdateJournalLoadOutcome.Corrupt"/> branches directly without needing a real lock or
/// real disk exhaustion, which is not reliably reproducible on a developer workstation. No other
/// part of the system abstracts the file system this way; this seam is intentionally scoped to the update
/// journal.
/// </remarks>
internal interface IUpdateJournalFileSystem
{
    bool FileExists(string path);

    byte[] ReadAllBytes(string path);

    /// <summary>
    /// Must be called before the durable write so a first write into a fresh directory can succeed.
    /// </summary>
    void CreateDirectory(string path);

    /// <summary>
    /// Writes <paramref name="contents"/> to <paramref name="path"/>, replacing any existing file,
    /// and flushes it to disk before returning.
    /// </summary>
    void WriteAllBytesDurably(string path, ReadOnlySpan<byte> contents);

    /// <summary>
    /// Atomically replaces <paramref name="destinationPath"/> with <paramref name="sourcePath"/>.
    /// </summary>
    /// <remarks>
    /// Implemented with <c>File.Move</c> with <c>overwrite</c>, which is a same-volume rename and
    /// atomic on NTFS.
    /// </remarks>
    void ReplaceFileAtomically(string sourcePath, string destinationPath);

    /// <summary>
    /// Removes a leftover temporary file, for example after a failed write, so it is never mistaken
    /// for the live journal.
    /// </summary>
    void DeleteFile(string path);
}
