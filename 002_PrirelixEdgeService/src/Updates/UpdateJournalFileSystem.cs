/*
 * Adapter that gives the journal and release-state code direct System.IO reads, existence checks
 * and directory creation, plus a write path that goes to disk before returning.
 */
using System;
using System.IO;
using Prirelix.Edge.Service.Releases;

namespace Prirelix.Edge.Service.Updates;

internal sealed class UpdateJournalFileSystem : IUpdateJournalFileSystem, IReleaseStateFileSystem
{
    public bool FileExists(string path) => File.Exists(path);

    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public void WriteAllBytesDurably(string path, ReadOnlySpan<byte> contents)
    {
        // CreateNew throws IOException if the path already exists, so a leftover file must be
        // deleted first; WriteThrough together with Flush(true) pushes the bytes to the device.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize: 4096, FileOptions.WriteThrough);
        stream.Write(contents);
        stream.Flush(flushToDisk: true);
    }

    public void ReplaceFileAtomically(string sourcePath, string destinationPath) => DurableAtomicFile.Replace(sourcePath, destinationPath);

    public void DeleteFile(string path)
    {
        // A missing file is silently ignored rather than raising.
        if (File.Exists(path)) File.Delete(path);
    }
}
