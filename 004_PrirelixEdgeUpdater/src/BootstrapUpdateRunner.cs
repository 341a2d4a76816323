/*
 * Runs one staged bootstrap update for an operation id. It checks the plan, verifies payload
 * hashes, waits for the service to stop, stops the host when host files are listed, backs up
 * installed files, copies the payload over the install root, starts the service, waits for the
 * expected version and restarts the host. It then writes a "committed" marker. A failure before
 * the backup completes restarts the host and rejects the update. A later failure runs TryRollback,
 * which restores files with hash checks and brings the service back at the rollback version.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Prirelix.Edge.Updater;

internal sealed class BootstrapUpdateRunner
{
    /// <summary>
    /// The plan's ServiceName must equal this exactly (ordinal), and every service call uses it.
    /// </summary>
    private const string ServiceName = "Prirelix.Edge.Service";

    /// <summary>
    /// Injected collaborators; the constructor throws ArgumentNullException for any null one, so
    /// members use them without further checks.
    /// </summary>
    private readonly IBootstrapUpdateFileSystem fileSystem;
    private readonly IBootstrapServiceController serviceController;
    private readonly IBootstrapServiceReadinessProbe readinessProbe;
    private readonly IBootstrapHostController hostController;

    internal BootstrapUpdateRunner(
        IBootstrapUpdateFileSystem fileSystem,
        IBootstrapServiceController serviceController,
        IBootstrapServiceReadinessProbe readinessProbe,
        IBootstrapHostController hostController)
    {
        this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        this.serviceController = serviceController ?? throw new ArgumentNullException(nameof(serviceController));
        this.readinessProbe = readinessProbe ?? throw new ArgumentNullException(nameof(readinessProbe));
        this.hostController = hostController ?? throw new ArgumentNullException(nameof(hostController));
    }

    internal BootstrapUpdateResult Run(string operationId)
    {
        // Run does not rely on callers having parsed the id, so it feeds the id through the same
        // parser again; the pattern allows no dots or separators, so the id cannot leave the state
        // directory when used as a path segment.
        if (!BootstrapUpdateCommand.TryParse(["--operation-id", operationId], out _))
        {
            return BootstrapUpdateResult.Rejected(BootstrapUpdateFailureReason.InvalidOperationId);
        }

        BootstrapUpdatePlan plan;
        try
        {
            // Plan problems surface as BootstrapUpdateException and become a rejection before any
            // file or service is touched.
            plan = LoadAndValidatePlan(operationId);
        }
        catch (BootstrapUpdateException exception)
        {
            return BootstrapUpdateResult.Rejected(exception.Reason);
        }

        string operationRoot = GetOperationDirectory(operationId);
        string bootstrapRoot = GetBootstrapRoot();
        string backupDirectory = fileSystem.Combine(operationRoot, "backup");
        string payloadDirectory = fileSystem.Combine(operationRoot, "payload");

        // These flags record progress so the catch block knows what to undo: whether the backup is
        // complete, whether a service start was tried, and whether the host was stopped.
        bool backupCommitted = false;
        bool serviceStartAttempted = false;
        bool hostStopped = false;
        // Example: "Prirelix.Edge.Host/app.dll" sets this, but "Prirelix.Edge.Hosting/x.dll" does
        // not, because the check needs a separator right after "Host".
        bool hostIsUpgraded = plan.Files.Any(file => IsHostFile(file.RelativePath));
        IReadOnlyList<BootstrapRollbackFile> rollbackFiles = [];

        try
        {
            VerifyPayload(plan, payloadDirectory);
            // Run issues no Stop here, only a wait of up to StopTimeout for the service to be
            // stopped before files change.
            serviceController.WaitForStopped(ServiceName, plan.StopTimeout);

            if (hostIsUpgraded)
            {
                // The controller's answer is kept and passed to RestartAfterUpdate on both the
                // success and failure paths.
                hostStopped = hostController.StopForUpdate(plan.StopTimeout);
            }

            rollbackFiles = BackupCurrentFiles(plan, bootstrapRoot, backupDirectory);
            // This is set only after the manifest is written; if the backup throws midway, no
            // installed file has been replaced yet, so the failure path only restarts the host.
            backupCommitted = true;
            ReplaceFiles(plan, payloadDirectory, bootstrapRoot);
            // This is set before Start, so a Start that throws still makes the rollback stop the
            // service.
            serviceStartAttempted = true;
            serviceController.Start(ServiceName);
            // Readiness must report ExpectedServiceVersion within ReadinessTimeout; a failure here
            // triggers a rollback to the backed-up files.
            readinessProbe.WaitForReady(plan.ExpectedServiceVersion, plan.ReadinessTimeout);
            hostController.RestartAfterUpdate(hostStopped, plan.ReadinessTimeout);
            // The empty "committed" file in the operation directory is written last, after the
            // service and host are up.
            fileSystem.WriteAllBytesAtomically(fileSystem.Combine(operationRoot, "committed"), []);
            return BootstrapUpdateResult.Success;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            // No installed file has changed, so there is nothing to restore: the host is restarted
            // with the recorded flag and the original failure becomes a rejection, while a restart
            // that throws yields RepairRequired.
            if (!backupCommitted)
            {
                try
                {
                    hostController.RestartAfterUpdate(hostStopped, plan.ReadinessTimeout);
                    return BootstrapUpdateResult.Rejected(MapFailure(exception));
                }
                catch (Exception restartException) when (!IsFatal(restartException))
                {
                    return BootstrapUpdateResult.RepairRequired(MapFailure(restartException));
                }
            }

            // Files may be partly or fully replaced at this point, so the outcome of restoring the
            // backed-up set decides between RolledBack and RepairRequired.
            BootstrapRollbackResult rollback = TryRollback(
                plan,
                backupDirectory,
                bootstrapRoot,
                rollbackFiles,
                serviceStartAttempted,
                hostStopped,
                hostIsUpgraded);

            // A failed rollback reports its own reason, falling back to the original failure's
            // reason when it has none.
            return rollback.Succeeded
                ? BootstrapUpdateResult.CreateRolledBack(MapFailure(exception))
                : BootstrapUpdateResult.RepairRequired(rollback.FailureReason ?? MapFailure(exception));
        }
    }

    /// <summary>
    /// Reads bootstrap-update.json in the operation directory; a missing file gives
    /// MissingOperation, while malformed JSON or any failed rule gives InvalidPlan.
    /// </summary>
    private BootstrapUpdatePlan LoadAndValidatePlan(string operationId)
    {
        string operationRoot = GetOperationDirectory(operationId);
        string planPath = fileSystem.Combine(operationRoot, "bootstrap-update.json");
        if (!fileSystem.FileExists(planPath))
        {
            throw new BootstrapUpdateException(BootstrapUpdateFailureReason.MissingOperation);
        }

        BootstrapUpdatePlan? plan;
        try
        {
            plan = JsonSerializer.Deserialize<BootstrapUpdatePlan>(fileSystem.ReadAllBytes(planPath));
        }
        catch (JsonException exception)
        {
            throw new BootstrapUpdateException(BootstrapUpdateFailureReason.InvalidPlan, exception);
        }

        // The plan must echo the requested operation id and the fixed service name, use schema 1,
        // have non-blank versions and positive timeouts, and list at least one file whose path is
        // relative, is not an updater file and carries a 64-hex-digit hash.
        if (plan is null
            || plan.SchemaVersion is not 1
            || !string.Equals(plan.OperationId, operationId, StringComparison.Ordinal)
            || !string.Equals(plan.ServiceName, ServiceName, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(plan.ExpectedServiceVersion)
            || string.IsNullOrWhiteSpace(plan.ExpectedRollbackServiceVersion)
            || plan.StopTimeout <= TimeSpan.Zero
            || plan.ReadinessTimeout <= TimeSpan.Zero
            || plan.Files is null
            || plan.Files.Count == 0
            || plan.Files.Any(file =>
                !IsValidRelativeFile(file.RelativePath)
                || IsUpdaterFile(file.RelativePath)
                || !IsSha256(file.Sha256)))
        {
            throw new BootstrapUpdateException(BootstrapUpdateFailureReason.InvalidPlan);
        }

        // Duplicates are checked case-insensitively: "bin/A.dll" and "bin/a.dll" collapse into one
        // set entry, so the counts differ and the plan is rejected.
        HashSet<string> paths = new(plan.Files.Select(file => file.RelativePath), StringComparer.OrdinalIgnoreCase);
        if (paths.Count != plan.Files.Count)
        {
            throw new BootstrapUpdateException(BootstrapUpdateFailureReason.InvalidPlan);
        }

        return plan;
    }

    /// <summary>
    /// Every listed payload file must exist and hash to its declared SHA-256 before anything is
    /// stopped or copied; the first mismatch throws PayloadVerificationFailed.
    /// </summary>
    private void VerifyPayload(BootstrapUpdatePlan plan, string payloadDirectory)
    {
        foreach (BootstrapUpdateFile file in plan.Files)
        {
            string path = ResolveContainedPath(payloadDirectory, file.RelativePath);
            if (!fileSystem.FileExists(path)
                || !CryptographicOperations.FixedTimeEquals(
                    Convert.FromHexString(file.Sha256),
                    SHA256.HashData(fileSystem.ReadAllBytes(path))))
            {
                throw new BootstrapUpdateException(BootstrapUpdateFailureReason.PayloadVerificationFailed);
            }
        }
    }

    /// <summary>
    /// For each plan file, this copies the installed version into the backup directory and records
    /// its SHA-256, or records that no file existed so a rollback can delete the new one. It then
    /// writes rollback-manifest.json atomically and returns the same list for use in memory.
    /// </summary>
    private IReadOnlyList<BootstrapRollbackFile> BackupCurrentFiles(
        BootstrapUpdatePlan plan,
        string bootstrapRoot,
        string backupDirectory)
    {
        List<BootstrapRollbackFile> rollback = new(plan.Files.Count);
        foreach (BootstrapUpdateFile file in plan.Files)
        {
            string currentPath = ResolveContainedPath(bootstrapRoot, file.RelativePath);
            if (fileSystem.FileExists(currentPath))
            {
                // The hash is taken from the installed file before copying, so the rollback can
                // check the backup against the original bytes.
                string hash = Convert.ToHexString(SHA256.HashData(fileSystem.ReadAllBytes(currentPath))).ToLowerInvariant();
                fileSystem.CopyFile(currentPath, ResolveContainedPath(backupDirectory, file.RelativePath), overwrite: false);
                rollback.Add(new BootstrapRollbackFile(file.RelativePath, true, hash));
            }
            else
            {
                rollback.Add(new BootstrapRollbackFile(file.RelativePath, false, null));
            }
        }

        BootstrapRollbackManifest manifest = new(1, plan.OperationId, rollback);
        fileSystem.WriteAllBytesAtomically(
            fileSystem.Combine(backupDirectory, "rollback-manifest.json"),
            JsonSerializer.SerializeToUtf8Bytes(manifest));
        return rollback;
    }

    /// <summary>
    /// Copies each verified payload file over its installed counterpart in plan order; a throw
    /// partway leaves earlier files replaced, and the rollback then restores them.
    /// </summary>
    private void ReplaceFiles(BootstrapUpdatePlan plan, string payloadDirectory, string bootstrapRoot)
    {
        foreach (BootstrapUpdateFile file in plan.Files)
        {
            string source = ResolveContainedPath(payloadDirectory, file.RelativePath);
            string destination = ResolveContainedPath(bootstrapRoot, file.RelativePath);
            fileSystem.CopyFile(source, destination, overwrite: true);
        }
    }

    /// <summary>
    /// Stops the host if host files were planned and the service if a start was attempted, then
    /// restores each recorded file with hash checks. It starts the service expecting the rollback
    /// version, restarts the host and writes a "rolled-back" marker. Any non-fatal exception
    /// becomes a Failed result.
    /// </summary>
    private BootstrapRollbackResult TryRollback(
        BootstrapUpdatePlan plan,
        string backupDirectory,
        string bootstrapRoot,
        IReadOnlyList<BootstrapRollbackFile> rollbackFiles,
        bool serviceStartAttempted,
        bool hostWasRunning,
        bool updatesHost)
    {
        try
        {
            if (updatesHost)
            {
                hostController.StopForUpdate(plan.StopTimeout);
            }

            if (serviceStartAttempted)
            {
                serviceController.Stop(ServiceName);
                serviceController.WaitForStopped(ServiceName, plan.StopTimeout);
            }

            foreach (BootstrapRollbackFile rollbackFile in rollbackFiles)
            {
                string destination = ResolveContainedPath(bootstrapRoot, rollbackFile.RelativePath);
                // A file that was absent before the update is deleted and then checked again, so a
                // delete that left it in place is reported.
                if (!rollbackFile.Existed)
                {
                    if (fileSystem.FileExists(destination))
                    {
                        fileSystem.DeleteFile(destination);
                    }

                    if (fileSystem.FileExists(destination))
                    {
                        throw new BootstrapUpdateException(BootstrapUpdateFailureReason.RollbackVerificationFailed);
                    }

                    continue;
                }

                string source = ResolveContainedPath(backupDirectory, rollbackFile.RelativePath);
                // The backup must still match the hash taken before the update; the restored file
                // is hashed again after copying.
                if (!fileSystem.FileExists(source)
                    || rollbackFile.Sha256 is null
                    || !CryptographicOperations.FixedTimeEquals(
                        Convert.FromHexString(rollbackFile.Sha256),
                        SHA256.HashData(fileSystem.ReadAllBytes(source))))
                {
                    throw new BootstrapUpdateException(BootstrapUpdateFailureReason.RollbackVerificationFailed);
                }

                fileSystem.CopyFile(source, destination, overwrite: true);
                if (!fileSystem.FileExists(destination)
                    || !CryptographicOperations.FixedTimeEquals(
                        Convert.FromHexString(rollbackFile.Sha256),
                        SHA256.HashData(fileSystem.ReadAllBytes(destination))))
                {
                    throw new BootstrapUpdateException(BootstrapUpdateFailureReason.RollbackVerificationFailed);
                }
            }

            // This is reached only when every file is restored, and readiness must then report
            // ExpectedRollbackServiceVersion.
            serviceController.Start(ServiceName);
            readinessProbe.WaitForReady(plan.ExpectedRollbackServiceVersion, plan.ReadinessTimeout);
            hostController.RestartAfterUpdate(hostWasRunning, plan.ReadinessTimeout);
            fileSystem.WriteAllBytesAtomically(fileSystem.Combine(backupDirectory, "rolled-back"), []);
            return BootstrapRollbackResult.Success;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return BootstrapRollbackResult.Failed(MapFailure(exception));
        }
    }

    /// <summary>
    /// Example: with data root R this gives R/state/bootstrap-updates/&lt;id&gt;, the directory
    /// holding the plan, the payload, the backup and the markers.
    /// </summary>
    private string GetOperationDirectory(string operationId)
    {
        return fileSystem.Combine(
            fileSystem.GetMachineDataRoot(),
            "state",
            "bootstrap-updates",
            operationId);
    }

    /// <summary>
    /// This is the install root that plan paths resolve against: Prirelix/Edge under the program
    /// files directory.
    /// </summary>
    private string GetBootstrapRoot()
    {
        return fileSystem.Combine(fileSystem.GetProgramFiles(), "Prirelix", "Edge");
    }

    /// <summary>
    /// Resolves relativePath against root and requires the result to lie strictly inside it. The
    /// appended separator stops root "C:\Edge" from accepting "C:\EdgeData\x", and a path equal to
    /// the root fails too; failure throws InvalidPlan.
    /// </summary>
    private static string ResolveContainedPath(string root, string relativePath)
    {
        string fullRoot = Path.GetFullPath(root);
        string fullPath = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
        if (!fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new BootstrapUpdateException(BootstrapUpdateFailureReason.InvalidPlan);
        }

        return fullPath;
    }

    /// <summary>
    /// Rejects blank, rooted or NUL-containing paths and any "." or ".." segment, splitting on
    /// either slash; empty segments are dropped, so "a//b.dll" passes but "a/../b.dll" fails.
    /// </summary>
    private static bool IsValidRelativeFile(string value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && !Path.IsPathRooted(value)
            && value.IndexOf('\0') < 0
            && value.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)
                .All(part => part is not ("." or ".."));
    }

    /// <summary>
    /// Matches the file name only and ignores case, so "sub/Prirelix.Edge.Updater.dll" is refused
    /// wherever it sits in the plan.
    /// </summary>
    private static bool IsUpdaterFile(string value)
    {
        return Path.GetFileName(value).StartsWith(
            "Prirelix.Edge.Updater",
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsHostFile(string value)
    {
        // The match is ordinal and case-sensitive, and only a leading "Prirelix.Edge.Host" segment
        // counts.
        return value.StartsWith("Prirelix.Edge.Host/", StringComparison.Ordinal)
            || value.StartsWith("Prirelix.Edge.Host\\", StringComparison.Ordinal);
    }

    /// <summary>
    /// The value must be exactly 64 hex digits of either case; Convert.FromHexString later turns
    /// them into the 32 bytes compared with the computed hash.
    /// </summary>
    private static bool IsSha256(string value)
    {
        return value is { Length: 64 } && value.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Exceptions of this class keep their specific reason, and any other exception maps to
    /// ExecutionFailed.
    /// </summary>
    private static BootstrapUpdateFailureReason MapFailure(Exception exception)
    {
        return exception is BootstrapUpdateException bootstrapException
            ? bootstrapException.Reason
            : BootstrapUpdateFailureReason.ExecutionFailed;
    }

    /// <summary>
    /// These types are excluded by every catch filter here, so they propagate instead of becoming a
    /// result.
    /// </summary>
    private static bool IsFatal(Exception exception)
    {
        return exception is OutOfMemoryException
            or StackOverflowException
            or AccessViolationException;
    }
}
