using System.IO.Compression;

namespace Prirelix.Edge.Service.Releases;

/// <summary>
/// Writes archives whose bytes depend only on the files' relative paths and contents: entries in
/// ordinal path order, '/' separators, one fixed timestamp and no file attributes.
/// </summary>
internal static class DeterministicReleaseZip
{
    private static readonly DateTimeOffset FixedTimestamp = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    internal static void AddFile(ZipArchive archive, string sourcePath, string entryName)
    {
        ArgumentNullException.ThrowIfNull(archive);
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        entry.LastWriteTime = FixedTimestamp;
        entry.ExternalAttributes = 0;
        using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var destination = entry.Open();
        source.CopyTo(destination);
    }

    /// <summary>
    /// Packs every file under the directory; empty directories leave no entry. The zip must not
    /// exist yet.
    /// </summary>
    internal static void WriteDirectory(string sourceDirectory, string zipPath)
    {
        var files = Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories)
            .Select(path => (Path: path, EntryName: Path.GetRelativePath(sourceDirectory, path).Replace('\\', '/')))
            .OrderBy(file => file.EntryName, StringComparer.Ordinal)
            .ToList();
        using var zipStream = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write);
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Create);
        foreach (var file in files)
        {
            AddFile(archive, file.Path, file.EntryName);
        }
    }
}
