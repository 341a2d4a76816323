/*
 * Gates an update by checking, in a fixed order, that the target release and the machine are
 * ready, and stops at the first failure with a reason. Evaluate first validates the shape of the
 * request, then checks compatibility, free disk space, ProgramData access, the current and target
 * release directories, backup-path writability and the caller's database flag. The order decides
 * which reason is reported when several checks would fail. File access goes through
 * IUpdatePreflightFileSystem, and the default implementation probes the real disk and turns
 * non-fatal exceptions into false or 0.
 */
using System.Security.Cryptography;
using Prirelix.Edge.Service.Releases;

namespace Prirelix.Edge.Service.Updates;

internal sealed class UpdatePreflightCheck
{
    private readonly IReleaseDirectoryLookup releaseStore;
    private readonly IUpdatePreflightFileSystem fileSystem;

    /// <summary>
    /// Wires the release store to the real file-system probe, and throws ArgumentNullException for
    /// a null store before delegating.
    /// </summary>
    internal UpdatePreflightCheck(ReleaseStore releaseStore)
        : this(releaseStore ?? throw new ArgumentNullException(nameof(releaseStore)), new UpdatePreflightFileSystem())
    {
    }

    internal UpdatePreflightCheck(IReleaseDirectoryLookup releaseStore, IUpdatePreflightFileSystem fileSystem)
    {
        this.releaseStore = releaseStore ?? throw new ArgumentNullException(nameof(releaseStore));
        this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    internal UpdatePreflightResult Evaluate(UpdatePreflightRequest request)
    {
        // Runs first so every later call receives non-null objects and fully qualified paths.
        if (!IsValidRequest(request))
        {
            return Reject(UpdatePreflightFailureReason.InvalidRequest);
        }

        var compatibility = ReleaseCompatibilityEvaluator.Evaluate(
            request.TargetManifest,
            request.TargetModuleSet,
            request.CompatibilityTarget);
        if (!compatibility.IsCompatible)
        {
            // Copies the evaluator's own reason into CompatibilityFailureReason, and this is the
            // only path that fills that field.
            return new UpdatePreflightResult(
                false,
                UpdatePreflightFailureReason.TargetIncompatible,
                compatibility.FailureReason);
        }

        // GetAvailableFreeBytes returns 0 on any probe error, so an unreadable drive fails
        // whenever RequiredFreeBytes is above 0. With RequiredFreeBytes 0 the check always passes,
        // because 0 < 0 is false.
        if (fileSystem.GetAvailableFreeBytes(request.DiskSpaceCheckPath) < request.RequiredFreeBytes)
        {
            return Reject(UpdatePreflightFailureReason.InsufficientDiskSpace);
        }

        // The readable check short-circuits first and fails for a missing directory, so a missing
        // ProgramData root is rejected before DirectoryIsWritable could create it.
        if (!fileSystem.DirectoryIsReadable(request.ProgramDataRootPath) ||
            !fileSystem.DirectoryIsWritable(request.ProgramDataRootPath))
        {
            return Reject(UpdatePreflightFailureReason.ProgramDataNotAccessible);
        }

        // An unknown release id and an unreadable directory both map to the same reason.
        if (!releaseStore.TryGetReleaseDirectory(request.CurrentReleaseId, out var currentReleasePath) ||
            !fileSystem.DirectoryIsReadable(currentReleasePath))
        {
            return Reject(UpdatePreflightFailureReason.CurrentReleaseUnreadable);
        }

        if (!releaseStore.TryGetReleaseDirectory(request.TargetReleaseId, out var targetReleasePath) ||
            !fileSystem.DirectoryIsReadable(targetReleasePath))
        {
            return Reject(UpdatePreflightFailureReason.TargetReleaseNotFound);
        }

        // DirectoryIsWritable creates the directory if it is absent, so this check can leave a
        // new, empty backup directory behind.
        if (!fileSystem.DirectoryIsWritable(request.PosBackupDirectoryPath))
        {
            return Reject(UpdatePreflightFailureReason.BackupPathNotWritable);
        }

        // The flag is taken as supplied, and nothing here inspects the database.
        if (!request.DatabaseStateSupportsUpdate)
        {
            return Reject(UpdatePreflightFailureReason.DatabaseMigrationDowngradeBlocked);
        }

        return UpdatePreflightResult.Success;
    }

    private static bool IsValidRequest(UpdatePreflightRequest request)
    {
        // Beyond the null checks, it rejects malformed release ids, a negative RequiredFreeBytes
        // and any path that is blank or not fully qualified.
        return request is not null &&
               ReleaseDirectoryName.IsValidReleaseId(request.CurrentReleaseId) &&
               ReleaseDirectoryName.IsValidReleaseId(request.TargetReleaseId) &&
               request.TargetManifest is not null &&
               request.TargetModuleSet is not null &&
               request.CompatibilityTarget is not null &&
               IsFullyQualifiedPath(request.ProgramDataRootPath) &&
               IsFullyQualifiedPath(request.PosBackupDirectoryPath) &&
               IsFullyQualifiedPath(request.DiskSpaceCheckPath) &&
               request.RequiredFreeBytes >= 0;
    }

    private static bool IsFullyQualifiedPath(string? value)
    {
        // A relative path such as "data" fails here even if it would resolve against the working
        // directory.
        return !string.IsNullOrWhiteSpace(value) && Path.IsPathFullyQualified(value);
    }

    private static UpdatePreflightResult Reject(UpdatePreflightFailureReason reason) =>
        new(false, reason);
}

internal sealed record UpdatePreflightRequest(
    string CurrentReleaseId,
    string TargetReleaseId,
    Edge.Contracts.Releases.ReleaseManifestV1 TargetManifest,
    Edge.Contracts.Releases.WindowsModuleSetV1 TargetModuleSet,
    ReleaseCompatibilityTarget CompatibilityTarget,
    string ProgramDataRootPath,
    string PosBackupDirectoryPath,
    string DiskSpaceCheckPath,
    long RequiredFreeBytes,
    bool DatabaseStateSupportsUpdate);

internal sealed record UpdatePreflightResult(
    bool Passed,
    UpdatePreflightFailureReason? FailureReason,
    ReleaseCompatibilityFailureReason? CompatibilityFailureReason = null)
{
    /// <summary>
    /// Shared instance for every successful evaluation, with both failure reasons null.
    /// </summary>
    internal static readonly UpdatePreflightResult Success = new(true, null);
}

internal sealed class UpdatePreflightFileSystem : IUpdatePreflightFileSystem
{
    public bool DirectoryIsReadable(string path)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                return false;
            }

            // Directory.Exists alone does not prove access, so this opens an enumeration and
            // advances it once to surface permission errors. Because the MoveNext result is
            // discarded, an empty directory still counts as readable.
            using var iterator = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
            _ = iterator.MoveNext();
            return true;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return false;
        }
    }

    public bool DirectoryIsWritable(string path)
    {
        string? probePath = null;

        try
        {
            _ = Directory.CreateDirectory(path);
            // The 16 random bytes become 32 lowercase hex characters, which makes a clash with an
            // existing file unlikely, and FileMode.CreateNew fails rather than overwriting if one
            // does exist.
            probePath = Path.Combine(path, ".preflight-probe-" + CreateSecureSuffix() + ".tmp");
            using var stream = new FileStream(
                probePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None);
            stream.Flush();
            return true;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return false;
        }
        finally
        {
            // Runs on success and on failure, and probePath stays null when CreateDirectory threw,
            // so nothing is deleted in that case.
            TryDeleteProbeFile(probePath);
        }
    }

    public long GetAvailableFreeBytes(string path)
    {
        try
        {
            // Resolves to the drive root, for example "C:\ProgramData\Edge" becomes "C:\", so
            // DriveInfo reports the whole volume.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root))
            {
                return 0;
            }

            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return 0;
        }
    }

    /// <summary>
    /// Delete failures are swallowed so that cleanup cannot turn a passing probe into an exception,
    /// though the probe file may then remain.
    /// </summary>
    private static void TryDeleteProbeFile(string? probePath)
    {
        if (probePath is null)
        {
            return;
        }

        try
        {
            File.Delete(probePath);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
        }
    }

    private static string CreateSecureSuffix()
    {
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    }

    private static bool IsFatal(Exception exception)
    {
        return exception is OutOfMemoryException or
            StackOverflowException or
            AccessViolationException;
    }
}
