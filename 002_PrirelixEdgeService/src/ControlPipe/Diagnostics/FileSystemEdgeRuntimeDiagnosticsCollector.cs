/*
 * Builds a diagnostics ZIP from an in-memory status snapshot, release activation state, host
 * memory and disk facts, and the tails of recent .jsonl log files. CollectAsync gathers each part
 * in turn, serializes them into one indented JSON manifest entry, adds each log tail as a "logs/"
 * entry, and publishes the ZIP by writing a temp file and moving it into place. Read and write
 * failures are caught and turned into empty values, nulls or a WriteFailed outcome instead of
 * propagating. The only state is the constructor-supplied dependencies and directories, so calls
 * do not depend on each other.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Prirelix.Edge.Contracts.Control;
using Prirelix.Edge.Service.ControlPipe.StatusEvents;
using Prirelix.Edge.Service.Releases;
using Prirelix.Edge.Service.Supervision.Runtime;

namespace Prirelix.Edge.Service.ControlPipe.Diagnostics;

/// <summary>
/// Runtime-owned diagnostics-bundle collector: a snapshot of runtime status, durable
/// release facts, host resource facts and a bounded recent-log tail, assembled into
/// one JSON manifest plus the log tails and atomically persisted as a single ZIP
/// with a random bundle id under a fixed output directory.
/// </summary>
internal sealed class FileSystemEdgeRuntimeDiagnosticsCollector : IEdgeRuntimeDiagnosticsCollector
{
    private const string ManifestEntryName = "diagnostics-manifest.json";
    private const string LogsEntryPrefix = "logs/";

    /// <summary>
    /// Log files included in the bundle: at most 16 files, at most 64 KiB tail per
    /// file and at most 512 KiB in total.
    /// </summary>
    private const string LogFileSearchPattern = "*.jsonl";

    /// <summary>
    /// Together these give at most 16 files × 64 KiB = 1 MiB of raw tails, so the 512 KiB total cap
    /// is the one that stops reading first.
    /// </summary>
    private const int MaxLogFilesIncluded = 16;
    private const int MaxBytesPerLogFile = 64 * 1024;
    private const long MaxTotalLogBytes = 512 * 1024;

    /// <summary>
    /// The same list is written into the manifest and returned in a Collected outcome, so both
    /// report the same section names.
    /// </summary>
    private static readonly IReadOnlyList<string> IncludedSections =
    [
        "build",
        "overall_status",
        "modules",
        "release_loaded",
        "os_description",
        "resource_facts",
        "active_release",
        "previous_release",
        "recent_logs",
    ];

    /// <summary>
    /// Starts from the Strict preset and only adds indentation, so the manifest entry is
    /// human-readable.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestOptions = new(JsonSerializerOptions.Strict)
    {
        WriteIndented = true,
    };

    private readonly IEdgeRuntimeStatusProvider statusProvider;
    private readonly IReleaseActivationStateReader releaseStateReader;
    /// <summary>
    /// Also the path whose drive supplies the disk-space facts.
    /// </summary>
    private readonly string outputDirectory;
    /// <summary>
    /// Root of the recursive .jsonl search and the base for the relative names of log entries.
    /// </summary>
    private readonly string logsDirectory;
    private readonly TimeProvider timeProvider;

    internal FileSystemEdgeRuntimeDiagnosticsCollector(
        IEdgeRuntimeStatusProvider statusProvider,
        IReleaseActivationStateReader releaseStateReader,
        string outputDirectory,
        string logsDirectory,
        TimeProvider? timeProvider = null)
    {
        this.statusProvider = statusProvider ?? throw new ArgumentNullException(nameof(statusProvider));
        this.releaseStateReader = releaseStateReader ?? throw new ArgumentNullException(nameof(releaseStateReader));
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(logsDirectory);
        this.outputDirectory = outputDirectory;
        this.logsDirectory = logsDirectory;
        // Defaults to the system clock; only the manifest timestamp reads it.
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public Task<EdgeRuntimeDiagnosticsCollectOutcome> CollectAsync(
        CancellationToken cancellationToken)
    {
        // The token is checked only here; none of the later reads or writes observe it.
        cancellationToken.ThrowIfCancellationRequested();

        // Step 1 — memory-only reads of the runtime status.
        EdgeRuntimeStatusSnapshot snapshot = this.statusProvider.GetSnapshot();
        EdgeRuntimeOverallStatus overallStatus =
            EdgeRuntimeOverallStatusEvaluator.Evaluate(snapshot.Modules);

        // Step 2 — random bundle identity.
        string bundleId = CreateBundleId();
        // The id is 32 lowercase hex characters, so the name is "diagnostics-" plus those 32
        // characters plus ".zip".
        string fileName = "diagnostics-" + bundleId + ".zip";

        // Step 3 — durable release-facts, read straight from activation state.
        ReleaseIdentitySummaryV1 activeRelease =
            ToReleaseIdentitySummary(this.releaseStateReader.LoadActive());
        ReleaseIdentitySummaryV1 previousRelease =
            ToReleaseIdentitySummary(this.releaseStateReader.LoadPrevious());

        // Step 4 — bounded recent-log tail. A missing directory yields an empty
        // list rather than an error.
        IReadOnlyList<RecentLogEntry> recentLogs = this.CollectRecentLogs();

        // Step 5 — host resource facts: process memory always; disk only when the
        // drive behind the output directory can be resolved.
        DiagnosticsResourceFactsV1 resourceFacts = this.CollectResourceFacts();

        // Step 6 — assemble the JSON manifest and write the ZIP atomically.
        DiagnosticsBundleManifestV1 manifest = new(
            1,
            bundleId,
            FormatTimestamp(this.timeProvider.GetUtcNow()),
            overallStatus.ToString(),
            ToBuildInfo(snapshot.Build),
            snapshot.ReleaseLoaded,
            ToModuleEntries(snapshot.Modules),
            System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            resourceFacts,
            activeRelease,
            previousRelease,
            recentLogs.Select(entry => entry.Summary).ToArray(),
            IncludedSections);

        // On failure nothing is published, and the outcome carries no bundle id or counts.
        if (!TryWriteBundleAtomically(fileName, manifest, recentLogs))
        {
            return Task.FromResult(EdgeRuntimeDiagnosticsCollectOutcome.WriteFailed());
        }

        // Counted only after a successful write; modules in any other state count toward
        // ModuleCount only.
        int healthyModuleCount = snapshot.Modules.Count(module =>
            module.State == ModuleRuntimeState.Healthy);

        return Task.FromResult(EdgeRuntimeDiagnosticsCollectOutcome.Collected(
            bundleId,
            fileName,
            snapshot.Modules.Count,
            healthyModuleCount,
            IncludedSections));
    }

    private bool TryWriteBundleAtomically(
        string fileName,
        DiagnosticsBundleManifestV1 manifest,
        IReadOnlyList<RecentLogEntry> recentLogs)
    {
        // The fresh random id keeps each bundle's name distinct from earlier bundles.
        string destinationPath = Path.Combine(this.outputDirectory, fileName);
        // The temp file sits beside the destination so the final move stays in one directory; a
        // GUID suffix plus CreateNew below fails rather than reusing an existing file.
        string tempPath = destinationPath + ".tmp-" + Guid.NewGuid().ToString("N");

        try
        {
            Directory.CreateDirectory(this.outputDirectory);

            // The archive and stream are disposed at the end of this block, so the ZIP's central
            // directory is written and the file closed before the move.
            using (FileStream fileStream = new(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write))
            using (ZipArchive archive = new(fileStream, ZipArchiveMode.Create, leaveOpen: false))
            {
                using (Stream manifestEntryStream = archive.CreateEntry(
                    ManifestEntryName,
                    CompressionLevel.Optimal).Open())
                {
                    JsonSerializer.Serialize(manifestEntryStream, manifest, ManifestOptions);
                }

                // Entry names mirror the relative path, so "sub/a.jsonl" under the logs directory
                // becomes "logs/sub/a.jsonl".
                foreach (RecentLogEntry entry in recentLogs)
                {
                    using Stream entryStream = archive.CreateEntry(
                        LogsEntryPrefix + entry.Summary.FileName,
                        CompressionLevel.Optimal).Open();
                    entryStream.Write(entry.Content);
                }
            }

            // Same-directory temp + move: a reader never observes a half-written ZIP.
            File.Move(tempPath, destinationPath, overwrite: true);
            return true;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            // Any failure, including in CreateDirectory or the move, removes the temp file if it
            // exists and reports WriteFailed.
            TryDeleteTempFile(tempPath);
            return false;
        }
    }

    private static ReleaseIdentitySummaryV1 ToReleaseIdentitySummary(
        ReleaseActivationStateLoadResult result)
    {
        // Only a Loaded result carries a release id and activation time; NotFound and Corrupt keep
        // just their status word, with null fields.
        return result.Outcome switch
        {
            ReleaseActivationStateLoadOutcome.Loaded => new ReleaseIdentitySummaryV1(
                "loaded",
                result.State!.ReleaseId,
                FormatTimestamp(result.State.ActivatedAt)),
            ReleaseActivationStateLoadOutcome.NotFound =>
                new ReleaseIdentitySummaryV1("not_found", null, null),
            ReleaseActivationStateLoadOutcome.Corrupt =>
                new ReleaseIdentitySummaryV1("corrupt", null, null),
            _ => throw new UnreachableException(
                "ReleaseActivationStateLoadOutcome is exhaustively handled above."),
        };
    }

    /// <summary>
    /// Reads the tails of the newest <c>.jsonl</c> files across the whole logs tree,
    /// newest first by LastWriteTimeUtc, within the per-file and total byte caps.
    /// </summary>
    private IReadOnlyList<RecentLogEntry> CollectRecentLogs()
    {
        IReadOnlyList<string> candidate = this.DiscoverRecentLogFiles();

        List<RecentLogEntry> entries = new(candidate.Count);
        // The budget shrinks by the bytes actually kept, after any partial first line was trimmed.
        long remainingTotalBytes = MaxTotalLogBytes;

        foreach (string path in candidate)
        {
            if (remainingTotalBytes <= 0)
            {
                break;
            }

            // The cast cannot overflow because the value never exceeds 65,536; with 10,000 bytes
            // of budget left the next file is capped at 10,000.
            int perFileCap = (int)Math.Min(MaxBytesPerLogFile, remainingTotalBytes);
            // A file that fails to open or read is skipped and uses no budget.
            if (TryReadTail(path, perFileCap, out byte[] content, out long sourceBytes, out bool truncated))
            {
                // Backslashes become forward slashes so ZIP entry names use one separator on every
                // platform.
                string relativeName = Path.GetRelativePath(this.logsDirectory, path).Replace('\\', '/');
                entries.Add(new RecentLogEntry(
                    new DiagnosticsRecentLogFileV1(
                        relativeName,
                        sourceBytes,
                        content.Length,
                        truncated),
                    content));

                remainingTotalBytes -= content.Length;
            }
        }

        return entries;
    }

    private DiagnosticsResourceFactsV1 CollectResourceFacts()
    {
        // An undeterminable drive yields nulls rather than failing the collection.
        (long? totalDiskBytes, long? freeDiskBytes) = TryGetDiskSpace(this.outputDirectory);

        // Both memory figures come from the garbage collector's most recent memory info.
        GCMemoryInfo memoryInfo = GC.GetGCMemoryInfo();

        return new DiagnosticsResourceFactsV1(
            totalDiskBytes,
            freeDiskBytes,
            memoryInfo.TotalAvailableMemoryBytes,
            memoryInfo.MemoryLoadBytes);
    }

    internal static (long? TotalBytes, long? FreeBytes) TryGetDiskSpace(string path)
    {
        try
        {
            // An empty root, or any non-fatal exception from path resolution or DriveInfo, yields
            // (null, null).
            string? root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root))
            {
                return (null, null);
            }

            DriveInfo drive = new(root);
            return (drive.TotalSize, drive.AvailableFreeSpace);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return (null, null);
        }
    }

    private IReadOnlyList<string> DiscoverRecentLogFiles()
    {
        if (!Directory.Exists(this.logsDirectory))
        {
            return Array.Empty<string>();
        }

        try
        {
            // Files are ordered by last write time, newest first, before the 16-file limit; an
            // exception while enumerating discards the whole list.
            return Directory
                .EnumerateFiles(this.logsDirectory, LogFileSearchPattern, SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Take(MaxLogFilesIncluded)
                .ToArray();
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return Array.Empty<string>();
        }
    }

    private static bool TryReadTail(
        string path,
        int maxBytes,
        out byte[] content,
        out long sourceBytes,
        out bool truncated)
    {
        try
        {
            using FileStream stream = new(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);

            // Length is taken once at open; if the file then shrinks, ReadExactly throws and the
            // file is skipped.
            sourceBytes = stream.Length;

            // Files that fit under the cap are copied whole and not marked truncated.
            if (sourceBytes <= maxBytes)
            {
                content = new byte[sourceBytes];
                ReadExactly(stream, content);
                truncated = false;
                return true;
            }

            // A bounded tail starts on a line boundary: a partial first line is
            // skipped so the collector never ships the middle of a JSON record.
            stream.Seek(-maxBytes, SeekOrigin.End);
            byte[] tailBuffer = new byte[maxBytes];
            ReadExactly(stream, tailBuffer);

            // 0x0A is the LF byte ending each JSON line. For a 100,000-byte file and a 65,536-byte
            // cap, reading starts at offset 34,464; if the first LF is at index 120, the kept
            // content is bytes 121 onward (65,415 bytes).
            int firstNewline = Array.IndexOf(tailBuffer, (byte)0x0A);
            // With no LF, or an LF only at the last byte, the whole buffer is kept as read.
            content = (firstNewline >= 0 && firstNewline + 1 < tailBuffer.Length)
                ? tailBuffer[(firstNewline + 1)..]
                : tailBuffer;

            truncated = true;
            return true;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            content = Array.Empty<byte>();
            sourceBytes = 0;
            truncated = false;
            return false;
        }
    }

    /// <summary>
    /// Loops because a single Read may return fewer bytes than requested; end of stream before the
    /// buffer fills raises IOException, which TryReadTail turns into a skipped file.
    /// </summary>
    private static void ReadExactly(FileStream stream, byte[] buffer)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = stream.Read(buffer, offset, buffer.Length - offset);
            if (read == 0)
            {
                throw new IOException("Unexpected end of stream while reading a bounded log tail.");
            }

            offset += read;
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
            // A leaked temp file is cosmetically ugly but not a failure.
        }
    }

    /// <summary>
    /// Only these three types escape the catch filters in this class; every other exception is
    /// handled locally.
    /// </summary>
    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException;

    /// <summary>
    /// Module states are written by enum name, matching the string form of the overall status.
    /// </summary>
    private static IReadOnlyList<RuntimeModuleStatusEntryV1> ToModuleEntries(
        IReadOnlyList<EdgeModuleStatusSnapshot> modules) =>
        modules
            .Select(module => new RuntimeModuleStatusEntryV1(
                module.ModuleId,
                module.Required,
                module.State.ToString()))
            .ToArray();

    private static RuntimeBuildInfoV1 ToBuildInfo(
        Prirelix.Edge.Contracts.Runtime.BuildMetadata build) =>
        new(
            build.Product,
            build.Component,
            build.ComponentVersion,
            build.SourceCommit,
            FormatTimestamp(build.BuildTimestamp),
            build.Runtime);

    private static string FormatTimestamp(DateTimeOffset value) =>
        // Round-trip (O) format in UTC, locale-independent.
        value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    private static string CreateBundleId()
    {
        Span<byte> bytes = stackalloc byte[16];

        // 16 cryptographically random bytes give 128 bits of identity, hex-encoded to 32
        // characters.
        RandomNumberGenerator.Fill(bytes);

        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Pairs the manifest's summary of a log file with the exact bytes written to its ZIP entry, so
    /// ContentBytes always equals the entry length.
    /// </summary>
    private readonly record struct RecentLogEntry(
        DiagnosticsRecentLogFileV1 Summary,
        byte[] Content);
}
