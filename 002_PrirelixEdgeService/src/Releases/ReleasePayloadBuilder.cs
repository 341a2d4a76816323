/*
 * Builds a release update payload from a build output directory. Build checks the paths, the
 * component version and the presence of required components and bootstrap executables before it
 * creates the output directory. It then copies the source into content/stage, generates the
 * release tree into content/release from that copy, and zips the whole content directory into
 * edge-host-update.zip in the output directory. CopyDirectory recurses in ordinal name order and
 * aborts the build on any reparse point or on files that look like logs, key material, dumps,
 * databases or two named local configuration files.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Prirelix.Edge.Contracts.Runtime;
using Prirelix.Edge.Service.Releases;

namespace Prirelix.Edge.Service.Releases;

internal static class ReleasePayloadBuilder
{
    internal static void Build(
        string source, string output, BuildMetadata metadata, string releaseId,
        DateTimeOffset createdAt, IMigrationInfoReader? reader = null)
    {
        // Full, separator-trimmed paths let the checks below compare canonical text; for example,
        // C:\src\ becomes C:\src.
        source = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(source));
        output = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(output));
        // Rejects a drive-root source, a missing source, an output that already exists, and an
        // output equal to or inside the source, compared case-insensitively, since copying into it
        // would recurse into its own output. Appending the separator lets C:\build-out pass while
        // C:\build\out fails.
        if (source.Equals(Path.GetPathRoot(source), StringComparison.OrdinalIgnoreCase) ||
            !Directory.Exists(source) ||
            Directory.Exists(output) ||
            File.Exists(output) ||
            output.Equals(source, StringComparison.OrdinalIgnoreCase) ||
            output.StartsWith(source + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("edge.release.payloadPathsInvalid");
        }

        var identity = new ReleasePublicationIdentity(releaseId, createdAt);
        // The version read from the source must equal the metadata's ComponentVersion.
        if (InitialReleaseComponentVersions.Load(source, metadata.ComponentVersion)
            .ReleaseVersion != metadata.ComponentVersion)
        {
            throw new InvalidDataException("edge.release.payloadVersionMismatch");
        }

        foreach (var component in InitialReleaseLayout.Candidates)
        {
            var path = Path.Combine(source,
                component.SourceRelativePath.Replace('/', Path.DirectorySeparatorChar));
            // File candidates must exist as files; directory candidates must exist and contain at
            // least one entry.
            if ((component.SourceKind == InitialReleaseSourceKind.File)
                ? !File.Exists(path)
                : !Directory.Exists(path) || !Directory.EnumerateFileSystemEntries(path).Any())
            {
                throw new InvalidDataException(
                    "edge.release.payloadComponentMissing");
            }
        }

        foreach (var bootstrapItem in new[]
        {
            "Prirelix.Edge.Service/Prirelix.Edge.Service.exe",
            "Prirelix.Edge.Host/Prirelix.Edge.Host.exe",
            "Prirelix.Edge.Updater/Prirelix.Edge.Updater.exe",
            "component-versions.json",
        })
        {
            var path = Path.Combine(source,
                bootstrapItem.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path))
            {
                throw new InvalidDataException(
                    "edge.release.payloadBootstrapMissing");
            }
        }

        // Nothing is written before this point, so every earlier failure leaves the file system
        // unchanged; a later failure leaves a partial output directory, and a rerun then fails the
        // output-exists check.
        Directory.CreateDirectory(output);
        var containerRoot = Path.Combine(output, "content");
        var stage = Path.Combine(containerRoot, "stage");
        CopyDirectory(source, stage);
        var releaseRoot = Path.Combine(containerRoot, "release");
        InitialReleaseManifestGenerator.Generate(
            stage, releaseRoot, metadata, reader, identity);
        DeterministicReleaseZip.WriteDirectory(
            containerRoot,
            Path.Combine(output, "edge-host-update.zip"));
    }

    private static void CopyDirectory(string source, string output)
    {
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("edge.release.sourceLinkRejected");
        }

        Directory.CreateDirectory(output);
        // Ordinal ordering makes the copy order, and so which rejected entry is hit first, the
        // same on every run.
        foreach (var entry in Directory.EnumerateFileSystemEntries(source).Order(StringComparer.Ordinal))
        {
            var attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("edge.release.sourceLinkRejected");
            }

            var target = Path.Combine(output, Path.GetFileName(entry));
            if ((attributes & FileAttributes.Directory) != 0)
            {
                CopyDirectory(entry, target);
                continue;
            }

            // Matching uses the lowercased name; the infix checks also catch database sidecar
            // files such as state.db-wal or cache.sqlite-shm. Directory names are not filtered.
            var name = Path.GetFileName(entry).ToLowerInvariant();
            if (name.EndsWith(".log", StringComparison.Ordinal) ||
                name.EndsWith(".key", StringComparison.Ordinal) ||
                name.EndsWith(".p12", StringComparison.Ordinal) ||
                name.EndsWith(".pfx", StringComparison.Ordinal) ||
                name.EndsWith(".pem", StringComparison.Ordinal) ||
                name.EndsWith(".agekey", StringComparison.Ordinal) ||
                name.EndsWith(".jks", StringComparison.Ordinal) ||
                name.EndsWith(".dump", StringComparison.Ordinal) ||
                name == "prirelix.edge.backend.json" ||
                name == "prirelix.edge.adapter.windows.json" ||
                name.EndsWith(".db", StringComparison.Ordinal) ||
                name.Contains(".db-", StringComparison.Ordinal) ||
                name.EndsWith(".sqlite", StringComparison.Ordinal) ||
                name.Contains(".sqlite-", StringComparison.Ordinal) ||
                name.EndsWith(".sqlite3", StringComparison.Ordinal) ||
                name.Contains(".sqlite3-", StringComparison.Ordinal))
            {
                throw new InvalidDataException("edge.release.runtimeDataRejected");
            }

            File.Copy(entry, target, overwrite: false);
        }
    }
}
