using System.Diagnostics;

namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// What a maintenance tool run left behind. TimedOut runs were killed, so their exit code means
/// nothing.
/// </summary>
internal sealed record PosBackupProcessOutput(bool TimedOut, int ExitCode, string StandardOutput);

/// <summary>
/// Runs the installed <c>*.SqliteMaintenance.exe</c> as
/// <c>backup --database &lt;db&gt; --output &lt;dir&gt; --reason &lt;reason&gt;</c>; the tool writes a
/// consistent copy of the database into the directory and prints its full path as the only line.
/// </summary>
internal sealed class PosSafeBackupProcessRunner : IPosBackupProcessRunner
{
    public PosBackupProcessOutput Run(PosBackupRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return RunTool(
            request.MaintenanceExecutablePath,
            ["backup", "--database", request.DatabasePath, "--output", request.BackupDirectoryPath, "--reason", request.Reason],
            request.Timeout);
    }

    /// <summary>
    /// Starts the tool without a shell, captures standard output and kills the whole process tree
    /// when it outlives the timeout.
    /// </summary>
    internal static PosBackupProcessOutput RunTool(string executablePath, IEnumerable<string> arguments, TimeSpan timeout)
    {
        var startInfo = new ProcessStartInfo(executablePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(executablePath)),
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("edge.update.maintenanceToolUnavailable");
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(timeout))
        {
            process.Kill(entireProcessTree: true);
            return new PosBackupProcessOutput(true, -1, string.Empty);
        }

        return new PosBackupProcessOutput(false, process.ExitCode, output.GetAwaiter().GetResult());
    }
}

/// <summary>
/// The real file system behind <see cref="PosSafeBackupExecutor"/>.
/// </summary>
internal sealed class PosSafeBackupFileSystem : IPosBackupFileSystem
{
    public bool FileExists(string path) => File.Exists(path);

    public long GetFileSizeBytes(string path) => new FileInfo(path).Length;
}
