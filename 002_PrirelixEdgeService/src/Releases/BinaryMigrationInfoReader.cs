using System.Diagnostics;
using System.Text.Json;

namespace Prirelix.Edge.Service.Releases;

/// <summary>
/// Asks a module executable for its migration catalogue: the module is started with
/// --migration-info and writes a BinaryMigrationInfo document to standard output.
/// </summary>
internal sealed class BinaryMigrationInfoReader : IMigrationInfoReader
{
    internal const string MigrationInfoArgument = "--migration-info";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public IReadOnlyList<BinaryStorageMigrationInfo> Read(string executablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        var startInfo = new ProcessStartInfo(executablePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(executablePath)),
        };
        startInfo.ArgumentList.Add(MigrationInfoArgument);
        using var process = Process.Start(startInfo) ?? throw new InvalidDataException("edge.release.migrationInfoUnavailable");
        var output = process.StandardOutput.ReadToEndAsync();
        // A module that does not answer in time is killed, so staging never hangs on it.
        if (!process.WaitForExit(Timeout))
        {
            process.Kill(entireProcessTree: true);
            throw new InvalidDataException("edge.release.migrationInfoUnavailable");
        }

        if (process.ExitCode != 0)
        {
            throw new InvalidDataException("edge.release.migrationInfoUnavailable");
        }

        return Parse(output.GetAwaiter().GetResult());
    }

    /// <summary>
    /// Reads a BinaryMigrationInfo document strictly: unknown or missing members fail.
    /// </summary>
    internal static IReadOnlyList<BinaryStorageMigrationInfo> Parse(string json)
    {
        var document = JsonSerializer.Deserialize<BinaryMigrationInfo>(json, JsonSerializerOptions.Strict)
            ?? throw new InvalidDataException("edge.release.migrationInfoInvalid");
        return document.Storages;
    }
}
