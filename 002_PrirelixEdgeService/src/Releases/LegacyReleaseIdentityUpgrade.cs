/*
 * Upgrades release state files whose release ids are in an older format, after first backing them
 * up. Prepare reads the active and previous state files. If every id already passes the current
 * check it does nothing. Otherwise it copies each named release directory and each state file into
 * a fresh backup folder, checking each copy by hash. It then writes a ready marker and deletes the
 * original state files. The returned handle shares those state and backup paths. Callers must then
 * call Commit on success or RestoreAfterFailure on failure; restore does nothing once Commit has
 * run.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Prirelix.Edge.Service.Hosting;

namespace Prirelix.Edge.Service.Releases;

/// <summary>
/// Always carries the same fixed message key, so the cause can only be told apart through the
/// optional inner exception.
/// </summary>
internal sealed class LegacyReleaseIdentityUpgradeException : Exception
{
    public LegacyReleaseIdentityUpgradeException(Exception? innerException = null)
        : base("edge.release.identityUpgradeFailed", innerException) { }
}

internal sealed class LegacyReleaseIdentityUpgrade
{
    /// <summary>
    /// Folder under the backups directory that groups the backups made by this upgrade.
    /// </summary>
    private const string BackupFamily = "release-identity-v1";
    /// <summary>
    /// Pairs of each original state file path and its verified backup copy, used to put the
    /// originals back.
    /// </summary>
    private readonly IReadOnlyList<(string Path, string Backup)> stateFiles;
    /// <summary>
    /// Set by Commit; once true, RestoreAfterFailure returns without touching any files.
    /// </summary>
    private bool committed;

    private LegacyReleaseIdentityUpgrade(IReadOnlyList<(string Path, string Backup)> stateFiles)
    {
        this.stateFiles = stateFiles;
    }

    /// <summary>
    /// Returns null when there is no active state file or when no upgrade is needed. Any non-fatal
    /// failure comes out as LegacyReleaseIdentityUpgradeException.
    /// </summary>
    internal static LegacyReleaseIdentityUpgrade? Prepare(MachineDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (!File.Exists(paths.ActiveReleaseStatePath))
        {
            return null;
        }

        try
        {
            var states = ReadStates(paths);
            // A mix of current and legacy ids is upgraded; only an all-current set skips the
            // backup.
            if (states.All(item => ReleaseDirectoryName.IsValidReleaseId(item.State.ReleaseId)))
            {
                return null;
            }

            // An id in neither format aborts before any backup folder is created.
            if (states.Any(item => !LegacyReleaseIdentity.IsValid(item.State.ReleaseId) &&
                                   !ReleaseDirectoryName.IsValidReleaseId(item.State.ReleaseId)))
            {
                throw new LegacyReleaseIdentityUpgradeException();
            }

            // A new version-7 GUID per attempt gives a fresh root, because the copy helpers refuse
            // to write over existing files or directories.
            var backupRoot = Path.Combine(paths.BackupsDirectory, BackupFamily, Guid.CreateVersion7().ToString("D"));
            var stateBackup = Path.Combine(backupRoot, "state");
            var releaseBackup = Path.Combine(backupRoot, "releases");
            Directory.CreateDirectory(stateBackup);
            Directory.CreateDirectory(releaseBackup);

            // Active and previous state can name the same release; copying it twice would hit an
            // existing destination and throw.
            foreach (var state in states.DistinctBy(item => item.State.ReleaseId, StringComparer.Ordinal))
            {
                var source = Path.Combine(paths.ReleasesDirectory, state.State.ReleaseId);
                var destination = Path.Combine(releaseBackup, state.State.ReleaseId);
                CopyDirectoryFailClosed(source, destination);
            }

            var copiedStates = new List<(string Path, string Backup)>();
            foreach (var state in states)
            {
                // Backups keep the original file name, and the copy refuses to overwrite, so two
                // state files with the same name would fail here.
                var backup = Path.Combine(stateBackup, Path.GetFileName(state.Path));
                CopyFileAndVerify(state.Path, backup);
                copiedStates.Add((state.Path, backup));
            }
            // The marker is written only after every copy has been verified, so its presence means
            // the backup is complete.
            WriteReadyMarker(backupRoot, states.Select(item => item.State.ReleaseId));

            // If a deletion fails partway, every state file is written back from its backup,
            // including ones not yet deleted, and the first error is rethrown.
            try
            {
                foreach (var state in copiedStates)
                {
                    File.Delete(state.Path);
                }
            }
            catch
            {
                RestoreStateFiles(copiedStates);
                throw;
            }

            return new LegacyReleaseIdentityUpgrade(copiedStates);
        }
        catch (LegacyReleaseIdentityUpgradeException)
        {
            throw;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new LegacyReleaseIdentityUpgradeException(exception);
        }
    }

    internal void Commit()
    {
        committed = true;
    }

    /// <summary>
    /// Writes every state file back from its backup unless Commit has already been called.
    /// </summary>
    internal void RestoreAfterFailure()
    {
        if (committed)
        {
            return;
        }

        try
        {
            RestoreStateFiles(stateFiles);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new LegacyReleaseIdentityUpgradeException(exception);
        }
    }

    /// <summary>
    /// Reads the active file and then the previous one, skipping any that are missing. It throws if
    /// neither exists, for example if the active file vanished after Prepare checked for it.
    /// </summary>
    private static IReadOnlyList<(string Path, ReleaseActivationState State)> ReadStates(MachineDataPaths paths)
    {
        var states = new List<(string Path, ReleaseActivationState State)>();
        foreach (var path in new[] { paths.ActiveReleaseStatePath, paths.PreviousReleaseStatePath })
        {
            if (!File.Exists(path))
            {
                continue;
            }
            var state = ReleaseStateJson.DeserializeForIdentityUpgrade(File.ReadAllBytes(path));
            states.Add((path, state));
        }
        return states.Count == 0 ? throw new LegacyReleaseIdentityUpgradeException() : states;
    }

    /// <summary>
    /// Copies a tree recursively, files before subdirectories. It throws if the source is missing,
    /// the destination already exists, or any directory or file is a reparse point, so links are
    /// never followed.
    /// </summary>
    private static void CopyDirectoryFailClosed(string source, string destination)
    {
        if (!Directory.Exists(source) || Directory.Exists(destination))
        {
            throw new LegacyReleaseIdentityUpgradeException();
        }
        var sourceInfo = new DirectoryInfo(source);
        if ((sourceInfo.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new LegacyReleaseIdentityUpgradeException();
        }
        Directory.CreateDirectory(destination);
        foreach (var file in sourceInfo.EnumerateFiles())
        {
            if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new LegacyReleaseIdentityUpgradeException();
            }
            CopyFileAndVerify(file.FullName, Path.Combine(destination, file.Name));
        }
        foreach (var directory in sourceInfo.EnumerateDirectories())
        {
            CopyDirectoryFailClosed(directory.FullName, Path.Combine(destination, directory.Name));
        }
    }

    /// <summary>
    /// Copies without overwriting, then reads both files fully into memory and compares their
    /// SHA-256 hashes.
    /// </summary>
    private static void CopyFileAndVerify(string source, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(source, destination, overwrite: false);
        var sourceHash = SHA256.HashData(File.ReadAllBytes(source));
        var destinationHash = SHA256.HashData(File.ReadAllBytes(destination));
        if (!CryptographicOperations.FixedTimeEquals(sourceHash, destinationHash))
        {
            throw new LegacyReleaseIdentityUpgradeException();
        }
    }

    /// <summary>
    /// Each backup goes to a uniquely named temporary file beside the target and is verified there.
    /// It is then moved over the target, so the target is replaced whole. The finally block removes
    /// the temporary file only if the move did not happen.
    /// </summary>
    private static void RestoreStateFiles(IEnumerable<(string Path, string Backup)> states)
    {
        foreach (var state in states)
        {
            var temporary = $"{state.Path}.identity-upgrade-restore-{Guid.CreateVersion7():N}";
            try
            {
                CopyFileAndVerify(state.Backup, temporary);
                File.Move(temporary, state.Path, overwrite: true);
            }
            finally
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
    }

    /// <summary>
    /// Writes a marker with schema version 1 and the distinct ids sorted ordinally; for example,
    /// ids b, a, b become [a, b]. CreateNew fails if a marker already exists, and write-through
    /// plus a disk flush push the marker to disk before returning.
    /// </summary>
    private static void WriteReadyMarker(string backupRoot, IEnumerable<string> releaseIds)
    {
        var marker = new
        {
            schemaVersion = 1,
            releaseIds = releaseIds.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray(),
        };
        using var stream = new FileStream(
            Path.Combine(backupRoot, "backup-ready.json"),
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            4096,
            FileOptions.WriteThrough);
        JsonSerializer.Serialize(stream, marker);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Only these exceptions escape unwrapped from the catch filters above.
    /// </summary>
    private static bool IsFatal(Exception exception) => exception is
        OutOfMemoryException or StackOverflowException or AccessViolationException;
}

/// <summary>
/// Accepts "rel_" followed by 32 lowercase hex digits. Position 12 of those digits must be 7 and
/// position 16 must be 8, 9, a or b, the layout of a dashless version-7 UUID. Uppercase A or B
/// passes the position check but is rejected by the loop. Example:
/// rel_0190a1b2c3d47abc80123456789abcde is valid.
/// </summary>
internal static class LegacyReleaseIdentity
{
    internal static bool IsValid(string? value)
    {
        if (value is null || value.Length != 36 || !value.StartsWith("rel_", StringComparison.Ordinal))
        {
            return false;
        }
        var tail = value.AsSpan(4);
        if (tail[12] != '7' || char.ToLowerInvariant(tail[16]) is not '8' and not '9' and not 'a' and not 'b')
        {
            return false;
        }
        foreach (var character in tail)
        {
            if (character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
            {
                return false;
            }
        }
        return true;
    }
}
