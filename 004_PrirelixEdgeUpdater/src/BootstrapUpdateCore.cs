/*
 * Supplies the Windows-side parts of a bootstrap update: result and rollback records, an exception
 * that carries a failure reason, a file-system adapter, and a service controller that runs sc.exe.
 * The adapter reads DataRoot from the registry and checks it before returning it as the root to
 * work under. The controller's Stop and Start first query the service and return early if it is
 * already in the wanted state. If the sc command then fails, the error is swallowed only when a
 * fresh query shows that state. WaitForStopped polls until a deadline.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Prirelix.Edge.Contracts;

namespace Prirelix.Edge.Updater;

internal sealed record BootstrapRollbackManifest(int SchemaVersion, string OperationId, IReadOnlyList<BootstrapRollbackFile> Files);

internal sealed record BootstrapRollbackFile(string RelativePath, bool Existed, string? Sha256);

/// <summary>
/// Every instance has the same fixed message, so callers tell failures apart only by Reason.
/// </summary>
internal sealed class BootstrapUpdateException : Exception
{
    public BootstrapUpdateException(BootstrapUpdateFailureReason reason, Exception? innerException = null)
        : base("edge.bootstrapUpdate.failed", innerException) => Reason = reason;

    internal BootstrapUpdateFailureReason Reason { get; }
}

/// <summary>
/// The factories set at most one of Succeeded, RolledBack and RequiresRepair, and FailureReason is
/// null only for Success.
/// </summary>
internal sealed record BootstrapUpdateResult(
    bool Succeeded,
    bool RolledBack,
    bool RequiresRepair,
    BootstrapUpdateFailureReason? FailureReason)
{
    internal static BootstrapUpdateResult Success { get; } = new(true, false, false, null);

    internal static BootstrapUpdateResult Rejected(BootstrapUpdateFailureReason reason) => new(false, false, false, reason);

    internal static BootstrapUpdateResult CreateRolledBack(BootstrapUpdateFailureReason reason) =>
        new(false, true, false, reason);

    internal static BootstrapUpdateResult RepairRequired(BootstrapUpdateFailureReason reason) =>
        new(false, false, true, reason);
}

internal sealed record BootstrapRollbackResult(bool Succeeded, BootstrapUpdateFailureReason? FailureReason)
{
    internal static BootstrapRollbackResult Success { get; } = new(true, null);

    internal static BootstrapRollbackResult Failed(BootstrapUpdateFailureReason reason) => new(false, reason);
}

internal sealed class BootstrapUpdateFileSystem : IBootstrapUpdateFileSystem
{
    public string GetMachineDataRoot()
    {
        using var subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\PrirelixEdge",
            writable: false);
        var rawRoot = subKey?.GetValue("DataRoot") as string;
        // Rejects an empty or relative value, an embedded NUL or quote, a UNC path starting with
        // two backslashes, and any "." or ".." segment. For example, C:\Data\..\Windows fails here
        // before it is normalised.
        if (string.IsNullOrWhiteSpace(rawRoot) ||
            !Path.IsPathFullyQualified(rawRoot) ||
            rawRoot.Contains('\0') ||
            rawRoot.Contains('"') ||
            rawRoot.StartsWith("\\\\", StringComparison.Ordinal) ||
            rawRoot.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar])
                .Any(segment => segment is "." or ".."))
        {
            throw new BootstrapUpdateException(BootstrapUpdateFailureReason.InvalidPlan);
        }

        // GetFullPath normalises the path, and trimming makes "C:\X\" equal "C:\X" for the
        // comparison below.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rawRoot));
        var currentUserDataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Prirelix", "Edge");
        // The normalised root must be this account's own roaming "Prirelix\Edge" folder, compared
        // case-insensitively: the updater runs as SYSTEM, like the service whose data root that is,
        // so another user's profile folder never passes; a trailing separator is trimmed first.
        if (!string.Equals(root, currentUserDataRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new BootstrapUpdateException(BootstrapUpdateFailureReason.InvalidPlan);
        }

        return root;
    }

    public string GetProgramFiles() =>
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    public string Combine(params string[] paths) => Path.Combine(paths);
    public bool FileExists(string path) => File.Exists(path);
    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

    public void CopyFile(string sourcePath, string destinationPath, bool overwrite)
    {
        // The parent folder is created first because File.Copy does not create missing
        // directories.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        File.Copy(sourcePath, destinationPath, overwrite);
    }

    public void DeleteFile(string path) => File.Delete(path);

    /// <summary>
    /// Writes the whole content to path plus ".tmp", then moves it over the target, so the target
    /// holds the old or the new bytes rather than a partial write. A leftover .tmp file is simply
    /// overwritten.
    /// </summary>
    public void WriteAllBytesAtomically(string path, ReadOnlySpan<byte> contents)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".tmp";
        File.WriteAllBytes(temporaryPath, contents.ToArray());
        File.Move(temporaryPath, path, overwrite: true);
    }
}

internal sealed class ScmBootstrapServiceController : IBootstrapServiceController
{
    /// <summary>
    /// Covers a service that stops between the query and the stop command: the failed command is
    /// ignored once a query reports STOPPED.
    /// </summary>
    public void Stop(string serviceName)
    {
        if (IsStopped(RunSc("query", serviceName)))
        {
            return;
        }

        try
        {
            RunSc("stop", serviceName);
        }
        catch (InvalidOperationException) when (IsStopped(RunSc("query", serviceName)))
        {
        }
    }

    /// <summary>
    /// Mirrors Stop: if the start command fails, the error is ignored only when a fresh query
    /// reports RUNNING.
    /// </summary>
    public void Start(string serviceName)
    {
        if (IsRunning(RunSc("query", serviceName)))
        {
            return;
        }

        try
        {
            RunSc("start", serviceName);
        }
        catch (InvalidOperationException) when (IsRunning(RunSc("query", serviceName)))
        {
        }
    }

    /// <summary>
    /// Queries every 250 ms until STOPPED appears, and throws TimeoutException once the deadline
    /// passes. A zero or negative timeout throws without any query.
    /// </summary>
    public void WaitForStopped(string serviceName, TimeSpan timeout)
    {
        var deadlineUtc = DateTimeOffset.UtcNow + timeout;
        while (DateTimeOffset.UtcNow < deadlineUtc)
        {
            if (IsStopped(RunSc("query", serviceName)))
            {
                return;
            }

            Thread.Sleep(TimeSpan.FromMilliseconds(250));
        }

        throw new TimeoutException();
    }

    /// <summary>
    /// Reads stdout fully before WaitForExit so a full output pipe cannot block the child process.
    /// A non-zero exit throws for stop and start but not for query, whose text is returned for
    /// parsing either way.
    /// </summary>
    private static string RunSc(string verb, string serviceName)
    {
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "sc.exe",
            verb + " " + serviceName)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0 && verb != "query")
        {
            throw new InvalidOperationException();
        }

        return output;
    }

    /// <summary>
    /// These are case-insensitive substring tests on the query text, so a line such as "STATE : 1
    /// STOPPED" makes IsStopped true.
    /// </summary>
    internal static bool IsStopped(string queryOutput) =>
        queryOutput.Contains("STOPPED", StringComparison.OrdinalIgnoreCase);

    internal static bool IsRunning(string queryOutput) =>
        queryOutput.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
}
