using System.Text.Json;
using Prirelix.Edge.Contracts.Control;

namespace Prirelix.Edge.Host.Shell.ServiceConnection;

/// <summary>
/// The UAC-elevated copy of the host started by ElevatedSettingsApplyCoordinator: it applies one
/// request file through the service and ends with the exit code the coordinator maps, with no
/// window and no single-instance guard.
/// </summary>
internal static class ElevatedSettingsApplyMode
{
    private const string RuntimeRestartFailedErrorCode = "RUNTIME_RESTART_FAILED";
    private const string HealthyRestartStatus = "Healthy";

    /// <summary>
    /// Returns false unless the first argument is the helper argument, so Main goes on with the
    /// normal start only then.
    /// </summary>
    internal static bool TryRun(string[] args, out int exitCode) =>
        TryRun(args, new EdgeServiceSettingsClient(), out exitCode);

    internal static bool TryRun(string[] args, IEdgeServiceSettingsClient settingsClient, out int exitCode)
    {
        if (args.Length == 0 || args[0] != ElevatedSettingsApplyCoordinator.HelperArgument)
        {
            exitCode = 0;
            return false;
        }

        // A helper start with the wrong arguments must still never open the shell elevated.
        exitCode = args.Length == 3
            ? Apply(settingsClient, args[1], args[2])
            : ElevatedSettingsApplyCoordinator.ApplyFailedExitCode;
        return true;
    }

    private static int Apply(IEdgeServiceSettingsClient settingsClient, string requestPath, string expectedDigest)
    {
        RuntimeSettingsApplyRequestV1 request;
        try
        {
            request = ElevatedSettingsRequestFile.ReadAndDelete(requestPath, expectedDigest);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException
            or JsonException or ArgumentException or NotSupportedException)
        {
            // InvalidDataException carries the refused path, size or digest.
            return ElevatedSettingsApplyCoordinator.ApplyFailedExitCode;
        }

        try
        {
            // Main runs before any dispatcher exists, so waiting here cannot deadlock.
            var result = settingsClient.ApplyRuntimeSettingsAsync(request).GetAwaiter().GetResult();
            // Success means the runtime came back Healthy; saved settings with a runtime that did not
            // recover count as a failed restart.
            return result.RestartStatus == HealthyRestartStatus
                ? ElevatedSettingsApplyCoordinator.SuccessExitCode
                : ElevatedSettingsApplyCoordinator.RestartFailedExitCode;
        }
        catch (EdgeServiceConnectionException exception)
        {
            return exception.ServiceErrorCode == RuntimeRestartFailedErrorCode
                ? ElevatedSettingsApplyCoordinator.RestartFailedExitCode
                : ElevatedSettingsApplyCoordinator.ApplyFailedExitCode;
        }
    }
}
