namespace Prirelix.Edge.Service.Updates;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Prirelix.Edge.Contracts.Runtime;
using Prirelix.Edge.Service.Hosting;
using Semver;

/// <summary>
/// Asks the remote update server for a command for this deployment and node, downloads the
/// commanded payload, stages it through ProductionUpdateCoordinator.StageRemoteAsync (which hands
/// the Service and Host part to the bootstrap updater) and reports status receipts. Nothing happens
/// until configure-remote-updates has written the remote scope.
/// </summary>
internal sealed class RemoteUpdateHostedService : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);
    private readonly MachineDataPaths paths;
    private readonly ProductionUpdateCoordinator coordinator;
    private readonly ILogger<RemoteUpdateHostedService> logger;

    internal RemoteUpdateHostedService(MachineDataPaths paths, ProductionUpdateCoordinator coordinator, ILogger<RemoteUpdateHostedService> logger)
    {
        this.paths = paths ?? throw new ArgumentNullException(nameof(paths));
        this.coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The journal operation id InitialReleaseStager.StageNetworkAsync writes for the command: its
    /// id without hyphens, so every retry of one command maps to one operation.
    /// </summary>
    internal static string OperationId(RemoteCommandState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return "remote_" + state.Command.CommandId.Replace("-", "", StringComparison.Ordinal);
    }

    /// <summary>
    /// True only when both are SemVer 2.0 versions and the candidate has the higher precedence;
    /// build metadata is ignored.
    /// </summary>
    internal static bool NewerVersion(string candidate, string current) =>
        SemVersion.TryParse(candidate, SemVersionStyles.Strict, out var next) &&
        SemVersion.TryParse(current, SemVersionStyles.Strict, out var now) &&
        next.ComparePrecedenceTo(now) > 0;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await PollOnceAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested && !IsFatal(exception))
            {
                logger.LogWarning(exception, "Remote update check failed.");
            }

            await Task.Delay(PollInterval, stoppingToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A saved pending command is carried on; otherwise a new command is fetched and verified. While
    /// the journal holds an unfinished operation nothing is touched, so the saved command an
    /// operation is bound to is never replaced under it.
    /// </summary>
    private async Task PollOnceAsync(CancellationToken token)
    {
        var handoff = new LocalInstallerHandoff(paths);
        var scope = handoff.LoadRemoteScope();
        var journal = new UpdateJournalStore(paths.UpdateJournalPath).Load();
        if (scope is null || journal.Outcome == UpdateJournalLoadOutcome.Corrupt ||
            journal.Outcome == UpdateJournalLoadOutcome.Loaded && !UpdateOperationStateTransitions.IsTerminal(journal.Snapshot!.CurrentState))
        {
            return;
        }

        var client = new RemoteUpdateClient(paths, scope);
        var saved = handoff.LoadRemoteState();
        if (saved?.Status != "pending")
        {
            byte[] frame;
            using (var response = await client.ControlAsync(new { type = "command" }, token).ConfigureAwait(false))
            {
                frame = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
            }

            // An empty answer means the server has no command for this node.
            if (frame.Length == 0)
            {
                return;
            }

            var command = await client.VerifyAsync(frame, token, false).ConfigureAwait(false);
            if (command == saved?.Command)
            {
                return;
            }

            // Only a newer release than this build is taken; its work directory starts empty and
            // protected, as VerifiedRemotePayload requires.
            var current = BuildMetadataReader.Read(typeof(RemoteUpdateHostedService).Assembly).ComponentVersion;
            saved = new RemoteCommandState(command, frame, NewerVersion(command.ReleaseVersion, current) ? "pending" : "rejected");
            if (saved.Status == "pending")
            {
                var work = VerifiedRemotePayload.WorkDirectory(paths, command.CommandId);
                if (Directory.Exists(work))
                {
                    Directory.Delete(work, true);
                }

                if (OperatingSystem.IsWindows())
                {
                    LocalInstallerHandoff.CreateProtectedPayloadDirectory(work);
                }
                else
                {
                    Directory.CreateDirectory(work);
                }
            }

            handoff.SaveRemoteState(saved);
            await ReportAsync(client, command, saved.Status).ConfigureAwait(false);
            if (saved.Status != "pending")
            {
                return;
            }
        }

        // A failed download leaves the command pending and is retried on the next poll; only a
        // complete download is renamed to payload.zip.
        var artifact = Path.Combine(VerifiedRemotePayload.WorkDirectory(paths, saved.Command.CommandId), "payload.zip");
        if (!File.Exists(artifact))
        {
            using var response = await client.ControlAsync(
                new { type = "artifact", commandId = saved.Command.CommandId, artifactId = saved.Command.ArtifactId }, token).ConfigureAwait(false);
            await using (var target = new FileStream(artifact + ".partial", FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await response.Content.CopyToAsync(target, token).ConfigureAwait(false);
            }

            File.Move(artifact + ".partial", artifact);
        }

        try
        {
            // OpenAsync checks the frame, size, hash and release identity; StageRemoteAsync returns
            // with the command still pending when its window is not open or storage is not ready.
            var payload = await VerifiedRemotePayload.OpenAsync(paths, token).ConfigureAwait(false);
            await coordinator.StageRemoteAsync(payload, token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException && !IsFatal(exception))
        {
            logger.LogError(exception, "Remote update command {CommandId} was refused.", saved.Command.CommandId);
            if (handoff.LoadRemoteState()?.Status == "pending")
            {
                handoff.SaveRemoteState(saved with { Status = "failed" });
                await ReportAsync(client, saved.Command, "failed").ConfigureAwait(false);
            }

            return;
        }

        if (handoff.LoadRemoteState()?.Status == "bootstrap_started")
        {
            await ReportAsync(client, saved.Command, "bootstrap_started").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Receipts are capped at 5 seconds and never fail the command; the service may already be
    /// stopping for the bootstrap updater.
    /// </summary>
    private async Task ReportAsync(RemoteUpdateClient client, VerifiedRemoteCommand command, string status)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var receipt = await client.ControlAsync(
                new { type = "receipt", commandId = command.CommandId, releaseId = command.TargetReleaseId, status }, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            logger.LogWarning(exception, "Remote update receipt {Status} for {CommandId} was not delivered.", status, command.CommandId);
        }
    }

    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
}
