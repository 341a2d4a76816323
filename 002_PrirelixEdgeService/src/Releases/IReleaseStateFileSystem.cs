/*
 * File operations used for release state: existence checks, reads, directory creation, durable
 * writes, atomic replacement and deletion.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal interface IReleaseStateFileSystem
    {
        bool FileExists(string path);

        byte[] ReadAllBytes(string path);

        void CreateDirectory(string path);

        void WriteAllBytesDurably(string path, ReadOnlySpan<byte> contents);

        void ReplaceFileAtomically(string sourcePath, string destinationPath);

        void DeleteFile(string path);
    }
}
