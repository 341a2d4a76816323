/*
 * Unpacks a zip release artifact into an empty staging directory under entry-count, size and
 * compression-ratio limits. ExtractAsync first checks the inputs, then Preflight walks every entry
 * before anything is written: it normalizes paths, rejects duplicates, link entries and
 * file/directory clashes, and resolves each destination inside staging. Only after that are
 * entries written, in archive order. Each file is streamed to a temporary sibling and then moved
 * into place, and a running byte total is carried from one file to the next. Failures surface as
 * ArtifactArchiveExtractionException with a reason, and cancellation passes through unwrapped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prirelix.Edge.Contracts.Releases;

namespace Prirelix.Edge.Service.Releases;

internal sealed class ArtifactArchiveExtractor
{
    /// <summary>
    /// Used both as the copy buffer length and as the destination FileStream buffer size; 81920
    /// stays under the 85000-byte large object heap threshold.
    /// </summary>
    private const int BufferSize = 81920;
    private readonly ArtifactArchiveExtractionLimits limits;

    internal ArtifactArchiveExtractor(ArtifactArchiveExtractionLimits? limits = null)
    {
        // A null argument falls back to Production, and Validate runs on whichever limits are
        // used, so bad limits fail at construction rather than mid-extraction.
        this.limits = limits ?? ArtifactArchiveExtractionLimits.Production;
        this.limits.Validate();
    }

    /// <summary>
    /// Requires a zip media type, fully qualified paths, an existing archive and an existing, empty
    /// staging directory that is not a reparse point. Files already moved into staging are left in
    /// place if a later entry fails.
    /// </summary>
    internal async Task ExtractAsync(
        ReleaseArtifactV1 artifact,
        string verifiedArtifactPath,
        string stagingDirectory,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(artifact);

        try
        {
            ValidateInput(artifact, verifiedArtifactPath, stagingDirectory);
            using FileStream archiveStream = new(
                verifiedArtifactPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            using ZipArchive archive = new(archiveStream, ZipArchiveMode.Read, leaveOpen: false);
            // Every entry is checked before any byte is written, so a bad entry at the end of the
            // archive still rejects the archive while staging is untouched.
            IReadOnlyList<ArchiveEntryPlan> plans = Preflight(archive, stagingDirectory);
            // Threaded through ExtractFileAsync and returned from it, so the total limit applies
            // to bytes actually decompressed, not only to the sizes declared in headers.
            long extractedTotal = 0;

            foreach (ArchiveEntryPlan plan in plans)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Directory entries are created even when no file lands in them, so empty folders
                // survive extraction.
                if (plan.IsDirectory)
                {
                    CreateSafeDirectory(plan.DestinationPath, stagingDirectory);
                    continue;
                }

                // Zips may omit directory entries, so each file's parent folder is created here
                // from the resolved destination.
                string? parent = Path.GetDirectoryName(plan.DestinationPath);
                if (parent is null)
                {
                    throw new ArtifactArchiveExtractionException(
                        ArtifactArchiveExtractionFailureReason.InvalidEntryPath);
                }

                CreateSafeDirectory(parent, stagingDirectory);
                extractedTotal = await ExtractFileAsync(
                    plan,
                    extractedTotal,
                    cancellationToken).ConfigureAwait(false);
            }
        }
        catch (ArtifactArchiveExtractionException)
        {
            // These two catches must stay before the general catch, which would otherwise wrap an
            // existing reason or a cancellation as ExtractionFailure.
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (InvalidDataException exception)
        {
            // ZipArchive throws InvalidDataException when the file is not a readable zip, for
            // example a corrupt central directory.
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.InvalidArchive,
                exception);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.ExtractionFailure,
                exception);
        }
    }

    private void ValidateInput(
        ReleaseArtifactV1 artifact,
        string archivePath,
        string stagingDirectory)
    {
        // Ordinal and exact, so "Application/Zip" or a media type with parameters is rejected.
        if (!string.Equals(artifact.MediaType, "application/zip", StringComparison.Ordinal))
        {
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.UnsupportedMediaType);
        }

        if (string.IsNullOrWhiteSpace(archivePath) || !Path.IsPathFullyQualified(archivePath))
        {
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.InvalidArchivePath);
        }

        if (!File.Exists(archivePath))
        {
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.ArchiveNotFound);
        }

        if (string.IsNullOrWhiteSpace(stagingDirectory) || !Path.IsPathFullyQualified(stagingDirectory))
        {
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.InvalidStagingDirectory);
        }

        // A missing staging directory is also reported as StagingDirectoryNotEmpty.
        if (!Directory.Exists(stagingDirectory)
            || Directory.EnumerateFileSystemEntries(stagingDirectory).Any())
        {
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.StagingDirectoryNotEmpty);
        }

        EnsureNoReparsePoint(Path.GetFullPath(stagingDirectory));
    }

    private IReadOnlyList<ArchiveEntryPlan> Preflight(ZipArchive archive, string stagingDirectory)
    {
        // The count comes from the central directory and is checked before any per-entry work.
        if (archive.Entries.Count > limits.MaximumEntryCount)
        {
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.EntryCountExceeded);
        }

        // Case-insensitive, so "A.txt" and "a.txt" count as the same path, as they would on a
        // case-insensitive file system.
        HashSet<string> seenPaths = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> filePaths = new(StringComparer.OrdinalIgnoreCase);
        List<ArchiveEntryPlan> plans = new(archive.Entries.Count);
        long declaredTotal = 0;

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Taken from the raw name because NormalizeEntryPath strips the trailing slash that
            // marks a directory.
            bool isDirectory = entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
            string canonicalPath = NormalizeEntryPath(entry.FullName);
            // Compared after normalization: a file "a\b" and a directory "a/b/" both become "a/b"
            // and are rejected as duplicates.
            if (!seenPaths.Add(canonicalPath))
            {
                throw new ArtifactArchiveExtractionException(
                    ArtifactArchiveExtractionFailureReason.DuplicateEntryPath);
            }

            if (IsReparsePoint(entry))
            {
                throw new ArtifactArchiveExtractionException(
                    ArtifactArchiveExtractionFailureReason.ReparsePointEntry);
            }

            if (!isDirectory)
            {
                // Checks header-declared sizes only; ExtractFileAsync counts the real bytes again
                // because headers can misstate them.
                ValidateEntryLimits(entry, ref declaredTotal);
                filePaths.Add(canonicalPath);
            }

            string destinationPath = ResolveDestination(stagingDirectory, canonicalPath);
            plans.Add(new ArchiveEntryPlan(entry, canonicalPath, destinationPath, isDirectory));
        }

        // A file may not also be a parent of another entry, e.g. "x" and "x/y.txt" or "x/y/";
        // otherwise the folder creation for "x/y.txt" would fail partway through extraction.
        foreach (string entryPath in seenPaths)
        {
            // For "x/y/z" this tests "x/y" and then "x" against the set of file paths.
            foreach (string parent in EnumerateParents(entryPath))
            {
                if (filePaths.Contains(parent))
                {
                    throw new ArtifactArchiveExtractionException(
                        ArtifactArchiveExtractionFailureReason.FileDirectoryCollision);
                }
            }
        }

        return plans;
    }

    private void ValidateEntryLimits(ZipArchiveEntry entry, ref long declaredTotal)
    {
        if (entry.Length > limits.MaximumEntryUncompressedBytes)
        {
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.EntrySizeExceeded);
        }

        try
        {
            // Checked arithmetic turns a long overflow from huge declared lengths into
            // TotalSizeExceeded.
            declaredTotal = checked(declaredTotal + entry.Length);
        }
        catch (OverflowException exception)
        {
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.TotalSizeExceeded,
                exception);
        }

        if (declaredTotal > limits.MaximumTotalUncompressedBytes)
        {
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.TotalSizeExceeded);
        }

        // A non-empty entry with zero compressed bytes has an unbounded ratio, so it is rejected
        // outright.
        if (entry.Length > 0 && entry.CompressedLength == 0)
        {
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.CompressionRatioExceeded);
        }

        // The middle test keeps the multiplication from overflowing. With a ratio limit of 100 and
        // 1000 compressed bytes, a Length of 100001 is rejected and 100000 passes.
        if (entry.CompressedLength > 0
            && entry.CompressedLength <= long.MaxValue / limits.MaximumCompressionRatio
            && entry.Length > entry.CompressedLength * limits.MaximumCompressionRatio)
        {
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.CompressionRatioExceeded);
        }
    }

    private async Task<long> ExtractFileAsync(
        ArchiveEntryPlan plan,
        long extractedTotal,
        CancellationToken cancellationToken)
    {
        // The temporary file sits in the destination folder so the final Move stays in one
        // directory, and the "N" format adds 32 hex digits to keep the name unique.
        string temporaryPath = plan.DestinationPath + ".extract-" + Guid.NewGuid().ToString("N");
        long entryTotal = 0;

        try
        {
            // Open yields the decompressing stream. The temporary file is opened with CreateNew,
            // so an existing file of that name causes a failure rather than being overwritten.
            await using (Stream source = plan.Entry.Open())
            await using (FileStream destination = new(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                BufferSize,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                byte[] buffer = new byte[BufferSize];
                int read;

                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    // Both limits are tested before the chunk is written, so the chunk that
                    // crosses a limit never reaches disk.
                    entryTotal = checked(entryTotal + read);
                    extractedTotal = checked(extractedTotal + read);

                    if (entryTotal > limits.MaximumEntryUncompressedBytes)
                    {
                        throw new ArtifactArchiveExtractionException(
                            ArtifactArchiveExtractionFailureReason.EntrySizeExceeded);
                    }

                    if (extractedTotal > limits.MaximumTotalUncompressedBytes)
                    {
                        throw new ArtifactArchiveExtractionException(
                            ArtifactArchiveExtractionFailureReason.TotalSizeExceeded);
                    }

                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                        .ConfigureAwait(false);
                }

                // Catches data shorter than its header, or longer but still within limits.
                if (entryTotal != plan.Entry.Length)
                {
                    throw new ArtifactArchiveExtractionException(
                        ArtifactArchiveExtractionFailureReason.ExtractedSizeMismatch);
                }

                await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // Move does not overwrite. Preflight's duplicate check and the empty staging directory
            // mean the destination should be absent; if it exists, the IOException ends as
            // ExtractionFailure.
            File.Move(temporaryPath, plan.DestinationPath);
            return extractedTotal;
        }
        catch (ArtifactArchiveExtractionException)
        {
            TryDelete(temporaryPath);
            throw;
        }
        catch (OperationCanceledException)
        {
            TryDelete(temporaryPath);
            throw;
        }
        catch (InvalidDataException exception)
        {
            // Corrupt entry data is a bad archive, as ExtractAsync maps it.
            TryDelete(temporaryPath);
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.InvalidArchive,
                exception);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            TryDelete(temporaryPath);
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.ExtractionFailure,
                exception);
        }
    }

    /// <summary>
    /// Converts "dir\sub\file.txt" to "dir/sub/file.txt". Leading slashes are rejected on every OS,
    /// and drive-rooted names such as "C:\x" are rejected where Path.IsPathRooted recognises them.
    /// </summary>
    private static string NormalizeEntryPath(string fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName)
            || fullName.StartsWith("/", StringComparison.Ordinal)
            || fullName.StartsWith('\\')
            || Path.IsPathRooted(fullName))
        {
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.InvalidEntryPath);
        }

        // Removes a directory entry's trailing slash, so "a/" becomes "a"; a name of only
        // separators leaves nothing and is rejected.
        string normalized = fullName.Replace('\\', '/').TrimEnd('/');
        if (normalized.Length == 0)
        {
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.InvalidEntryPath);
        }

        string[] segments = normalized.Split('/');
        // An empty segment from "a//b", or any ".." segment, fails here, so traversal is refused
        // before destinations are resolved.
        if (segments.Any(segment => !IsSafeWindowsPathSegment(segment)))
        {
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.InvalidEntryPath);
        }

        return string.Join('/', segments);
    }

    private static bool IsSafeWindowsPathSegment(string segment)
    {
        // Trailing spaces and dots are refused because Windows drops them, which would let "a."
        // and "a" collide. Reserved device names are matched on the part before the first dot, so
        // "nul.txt" is refused too.
        if (string.IsNullOrEmpty(segment)
            || segment == "."
            || segment == ".."
            || segment.EndsWith(' ')
            || segment.EndsWith('.')
            || segment.Split('.', 2)[0].Equals("CON", StringComparison.OrdinalIgnoreCase)
            || segment.Split('.', 2)[0].Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || segment.Split('.', 2)[0].Equals("AUX", StringComparison.OrdinalIgnoreCase)
            || segment.Split('.', 2)[0].Equals("NUL", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string deviceName = segment.Split('.', 2)[0];
        // Covers COM1 to COM9 and LPT1 to LPT9; "COM0" and "COM10" pass.
        if (deviceName.Length == 4
            && (deviceName.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                || deviceName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
            && deviceName[3] is >= '1' and <= '9')
        {
            return false;
        }

        // Refuses control characters and characters Windows forbids in names; ':' also rules out
        // alternate data stream names.
        return !segment.Any(character => character < ' ' || "<>:\"|?*".Contains(character));
    }

    /// <summary>
    /// Each segment is combined separately and the result is fully resolved before the prefix
    /// check, which acts as a second guard after segment validation.
    /// </summary>
    private static string ResolveDestination(string stagingDirectory, string canonicalPath)
    {
        string fullStaging = Path.GetFullPath(stagingDirectory);
        string destination = fullStaging;
        foreach (string segment in canonicalPath.Split('/'))
        {
            destination = Path.Combine(destination, segment);
        }

        destination = Path.GetFullPath(destination);
        // Appending the separator stops a sibling such as "C:\staging2" from matching the prefix
        // "C:\staging".
        string prefix = fullStaging.EndsWith(Path.DirectorySeparatorChar)
            ? fullStaging
            : fullStaging + Path.DirectorySeparatorChar;
        if (!destination.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.PathEscapesStaging);
        }

        return destination;
    }

    /// <summary>
    /// Yields ancestors from nearest to farthest: "a/b/c" gives "a/b", then "a". A path without '/'
    /// yields nothing because LastIndexOf returns -1.
    /// </summary>
    private static IEnumerable<string> EnumerateParents(string canonicalPath)
    {
        int separator = canonicalPath.LastIndexOf('/');
        while (separator > 0)
        {
            yield return canonicalPath[..separator];
            separator = canonicalPath.LastIndexOf('/', separator - 1);
        }
    }

    private static bool IsReparsePoint(ZipArchiveEntry entry)
    {
        // In entries written on Unix, the high 16 bits hold the file mode, and type 0xA000 marks a
        // symbolic link. The Windows attribute flags sit in the low bits.
        int unixType = (entry.ExternalAttributes >> 16) & 0xF000;
        bool windowsReparse = (entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0;
        return unixType == 0xA000 || windowsReparse;
    }

    private static void CreateSafeDirectory(string path, string stagingDirectory)
    {
        string fullPath = Path.GetFullPath(path);
        // Trimming the separator lets the comparison work whether or not the staging path ends
        // with one; a path equal to staging itself is allowed.
        string fullStaging = Path.GetFullPath(stagingDirectory).TrimEnd(Path.DirectorySeparatorChar);
        if (!string.Equals(fullPath, fullStaging, StringComparison.OrdinalIgnoreCase)
            && !fullPath.StartsWith(fullStaging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.PathEscapesStaging);
        }

        Directory.CreateDirectory(fullPath);
        // Checked after creation so that an existing folder that is a link or junction is caught
        // before a file is written under it.
        EnsureNoReparsePoint(fullPath);
    }

    private static void EnsureNoReparsePoint(string path)
    {
        // GetAttributes throws if the path is missing; inside ExtractAsync that ends as
        // ExtractionFailure.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new ArtifactArchiveExtractionException(
                ArtifactArchiveExtractionFailureReason.ReparsePointDestination);
        }
    }

    /// <summary>
    /// Best-effort cleanup: non-fatal errors are swallowed so they never replace the exception
    /// being rethrown.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
        }
    }

    /// <summary>
    /// Used in catch filters so these exceptions pass through unwrapped.
    /// </summary>
    private static bool IsFatal(Exception exception)
    {
        return exception is OutOfMemoryException
            or StackOverflowException
            or AccessViolationException;
    }

    /// <summary>
    /// Holds the live ZipArchiveEntry, which can only be read while the archive opened in
    /// ExtractAsync is still undisposed.
    /// </summary>
    private sealed record ArchiveEntryPlan(
        ZipArchiveEntry Entry,
        string CanonicalPath,
        string DestinationPath,
        bool IsDirectory);
}

/// <summary>
/// Carries a fixed message code; the Reason property holds the detail and the inner exception keeps
/// the cause.
/// </summary>
internal sealed class ArtifactArchiveExtractionException : Exception
{
    public ArtifactArchiveExtractionException(
        ArtifactArchiveExtractionFailureReason reason,
        Exception? inner = null)
        : base("edge.release.archiveExtractionFailed", inner)
    {
        Reason = reason;
    }

    internal ArtifactArchiveExtractionFailureReason Reason { get; }
}
