/*
 * Provides two checks: a readiness check of a running service over HTTP, and a backup run that
 * must leave a verifiable artifact. The readiness checker sends GET requests through a supplied
 * HttpClient, first to a health endpoint and then to a startup-status endpoint. It reports ready
 * only when both return success and the second body is a JSON object. The backup executor
 * validates a request and hands it to an injected process runner. It then checks the run's outcome
 * and the single path printed on standard output against an injected file system. HTTP errors and
 * process launch errors become a false result or a failure reason instead of propagating.
 */
using System.Text.Json;
using Prirelix.Edge.Contracts;
using Prirelix.Edge.Service.Releases;

namespace Prirelix.Edge.Service.Updates;

internal sealed class PosCoreCommitReadinessChecker : IPosCoreReadinessChecker
{
    /// <summary>
    /// Both paths are relative, so they resolve against the HttpClient's BaseAddress; without one,
    /// GetAsync throws and the check returns false.
    /// </summary>
    private const string HealthPath = "health";
    private const string StartupStatusPath = "api/v1/system/startup-status";

    private readonly HttpClient httpClient;

    internal PosCoreCommitReadinessChecker(HttpClient httpClient)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>
    /// Health short-circuits: the startup-status request is sent only after health returns a 2xx
    /// status.
    /// </summary>
    public async Task<bool> CheckAsync(CancellationToken cancellationToken)
    {
        if (!await IsSuccessAsync(HealthPath, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        return await StartupStatusParsesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Any non-fatal exception, including network errors and OperationCanceledException from the
    /// token, yields false, so a cancelled check reports not ready instead of throwing.
    /// </summary>
    private async Task<bool> IsSuccessAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await httpClient.GetAsync(path, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return false;
        }
    }

    private async Task<bool> StartupStatusParsesAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await httpClient.GetAsync(StartupStatusPath, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // Malformed JSON throws JsonException, which is caught below as false; well-formed
            // JSON whose root is an array, string or number also fails the object test.
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return false;
        }
    }
    /// <summary>
    /// Only these three escape the catch filters; every other exception becomes a negative result.
    /// </summary>
    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
}

internal sealed class PosSafeBackupExecutor
{
    private readonly IPosBackupProcessRunner processRunner;
    private readonly IPosBackupFileSystem fileSystem;

    internal PosSafeBackupExecutor(
        IPosBackupProcessRunner processRunner,
        IPosBackupFileSystem fileSystem)
    {
        this.processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    /// <summary>
    /// Checks run in a fixed order and the first failing one sets the reason; e.g. a run that timed
    /// out reports ProcessTimedOut even if its exit code is also nonzero.
    /// </summary>
    internal PosBackupResult Execute(PosBackupRequest request)
    {
        if (!IsValidRequest(request))
        {
            return Reject(PosBackupFailureReason.InvalidRequest);
        }

        PosBackupProcessOutput processOutput;
        try
        {
            processOutput = processRunner.Run(request);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return Reject(PosBackupFailureReason.ProcessLaunchFailed);
        }

        if (processOutput.TimedOut)
        {
            return Reject(PosBackupFailureReason.ProcessTimedOut);
        }

        if (processOutput.ExitCode != 0)
        {
            return Reject(PosBackupFailureReason.NonZeroExit);
        }

        // Output with no non-blank line or with several non-blank lines gives null, and both cases
        // are reported as EmptyOutput.
        var artifactPath = ExtractBackupPath(processOutput.StandardOutput);
        if (artifactPath is null)
        {
            return Reject(PosBackupFailureReason.EmptyOutput);
        }

        if (!Path.IsPathFullyQualified(artifactPath))
        {
            return Reject(PosBackupFailureReason.ArtifactPathNotFullyQualified);
        }

        if (!fileSystem.FileExists(artifactPath))
        {
            return Reject(PosBackupFailureReason.ArtifactNotFound);
        }

        // A zero-byte artifact is rejected, so success needs a file that exists and holds data.
        if (fileSystem.GetFileSizeBytes(artifactPath) <= 0)
        {
            return Reject(PosBackupFailureReason.ArtifactEmpty);
        }

        return PosBackupResult.CreateSuccess(artifactPath);
    }

    /// <summary>
    /// Splits on newline and trims carriage returns, spaces and tabs, so CRLF output works; e.g. a
    /// blank line, then C:\backups\pos.bak, then another blank line yields C:\backups\pos.bak,
    /// while a second non-blank line returns null at once.
    /// </summary>
    private static string? ExtractBackupPath(string standardOutput)
    {
        var lines = standardOutput.Split('\n')
            .Select(line => line.Trim(['\r', ' ', '\t']))
            .Where(line => line.Length > 0);

        string? path = null;
        foreach (var line in lines)
        {
            if (path is not null)
            {
                return null;
            }

            path = line;
        }

        return path;
    }

    /// <summary>
    /// Reason must be non-null but may be empty, and Timeout must be strictly positive, so
    /// TimeSpan.Zero is rejected.
    /// </summary>
    private static bool IsValidRequest(PosBackupRequest? request) =>
        request is not null &&
        IsFullyQualifiedPath(request.MaintenanceExecutablePath) &&
        IsFullyQualifiedPath(request.DatabasePath) &&
        IsFullyQualifiedPath(request.BackupDirectoryPath) &&
        request.Reason is not null &&
        request.Timeout > TimeSpan.Zero;

    private static bool IsFullyQualifiedPath(string? value) =>
        !string.IsNullOrWhiteSpace(value) && Path.IsPathFullyQualified(value);

    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException;

    private static PosBackupResult Reject(PosBackupFailureReason reason) =>
        PosBackupResult.CreateFailure(reason);
}
