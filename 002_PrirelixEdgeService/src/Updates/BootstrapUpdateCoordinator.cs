/*
 * Prepares and starts a service self-update through a separate broker. A request's files are
 * copied from a verified payload directory into a staging folder under the state directory. Each
 * copy's SHA-256 is checked against its source, a JSON plan is written, and the folder is moved
 * into place under the operation id. Only then is the broker run and the host stopped.
 * ResumeOrLaunch takes the same request: it starts that path when no operation folder exists, or
 * re-checks an existing plan and its payload against the request before running the broker again.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Prirelix.Edge.Service.Releases;

namespace Prirelix.Edge.Service.Updates;

/// <summary>
/// Input to both entry points. Files holds relative paths under VerifiedPayloadDirectory, and each
/// must pass ValidateRelativeBootstrapPath.
/// </summary>
internal sealed record VerifiedBootstrapUpdateRequest(string OperationId, string VerifiedPayloadDirectory, string ExpectedServiceVersion, string ExpectedRollbackServiceVersion, TimeSpan StopTimeout, TimeSpan ReadinessTimeout, IReadOnlyList<string> Files);

internal sealed class BootstrapUpdateCoordinator
{
    /// <summary>
    /// operationsDirectory is always the full state directory plus "bootstrap-updates". Each
    /// operation gets one subfolder there, named by its id.
    /// </summary>
    private readonly string operationsDirectory; private readonly IBootstrapUpdaterBroker broker; private readonly IHostApplicationLifetime applicationLifetime;
    /// <summary>
    /// The state directory must be fully qualified, so the operations folder never depends on the
    /// current working directory.
    /// </summary>
    internal BootstrapUpdateCoordinator(string stateDirectory, IBootstrapUpdaterBroker broker, IHostApplicationLifetime applicationLifetime)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateDirectory); if (!Path.IsPathFullyQualified(stateDirectory)) throw new ArgumentException("State directory must be fully qualified.", nameof(stateDirectory));
        operationsDirectory = Path.Combine(Path.GetFullPath(stateDirectory), "bootstrap-updates"); this.broker = broker ?? throw new ArgumentNullException(nameof(broker)); this.applicationLifetime = applicationLifetime ?? throw new ArgumentNullException(nameof(applicationLifetime));
    }
    /// <summary>
    /// Unlike ResumeOrLaunch, this path makes no Windows protection calls on the staging folder.
    /// </summary>
    internal void PrepareAndLaunch(VerifiedBootstrapUpdateRequest request) => PrepareAndLaunchCore(request, protectPayload: false);
    private void PrepareAndLaunchCore(VerifiedBootstrapUpdateRequest request, bool protectPayload)
    {
        // An existing final folder means the operation was already prepared, so preparing it twice
        // with the same id throws.
        ArgumentNullException.ThrowIfNull(request); ValidateRequest(request); var final = ResolveWithinOperations(request.OperationId); if (Directory.Exists(final)) throw new InvalidOperationException("edge.bootstrap.operationAlreadyExists");
        // A leftover ".staging" folder from an earlier failed attempt is deleted. In protected
        // mode it is first checked with VerifyProtectedPayloadTree. The new staging folder is
        // created protected before the payload folder inside it.
        var staging = final + ".staging"; if (Directory.Exists(staging)) { if (protectPayload && OperatingSystem.IsWindows()) LocalInstallerHandoff.VerifyProtectedPayloadTree(staging); Directory.Delete(staging, true); } if (protectPayload && OperatingSystem.IsWindows()) LocalInstallerHandoff.CreateProtectedPayloadDirectory(staging); var payload = Path.Combine(staging, "payload"); Directory.CreateDirectory(payload);
        try
        {
            var planFiles = new List<BootstrapUpdatePlanFile>(request.Files.Count);
            // The ordinal sort makes the plan's file order the same for any request order.
            foreach (var relative in request.Files.Order(StringComparer.Ordinal))
            {
                ValidateRelativeBootstrapPath(relative); var source = ResolveContained(request.VerifiedPayloadDirectory, relative); var destination = ResolveContained(payload, relative);
                // Copying with overwrite off makes a repeated path fail instead of being silently
                // replaced. Both copies are hashed so a changed or truncated copy stops the
                // update.
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!); File.Copy(source, destination, false); var destinationHash = ComputeSha256(destination);
                if (!string.Equals(destinationHash, ComputeSha256(source), StringComparison.Ordinal)) throw new InvalidOperationException("edge.bootstrap.payloadCopyMismatch");
                // Paths are stored with '/' separators, so "Prirelix.Edge.Service\a.dll" is
                // recorded as "Prirelix.Edge.Service/a.dll".
                planFiles.Add(new(relative.Replace('\\', '/'), destinationHash));
            }
            // The payload is flushed before the plan is written, so a plan on disk never refers to
            // unflushed files.
            DurableAtomicFile.FlushTree(payload);
            var plan = new BootstrapUpdatePlanWire(1, request.OperationId, "Prirelix.Edge.Service", request.ExpectedServiceVersion, request.ExpectedRollbackServiceVersion, request.StopTimeout, request.ReadinessTimeout, planFiles);
            WritePlanAtomically(Path.Combine(staging, "bootstrap-update.json"), JsonSerializer.SerializeToUtf8Bytes(plan));
            // The final folder appears only by this move, after the plan is complete. Its
            // existence therefore marks a fully prepared operation.
            DurableAtomicFile.MoveDirectory(staging, final);
        }
        catch { TryDeleteDirectory(staging); throw; }
        // This is reached only after a successful move. On any earlier failure the catch above
        // removes staging and rethrows, so the broker never runs.
        broker.Run(request.OperationId);
        applicationLifetime.StopApplication();
    }

    /// <summary>
    /// On Windows, the operations folder is created protected if absent, and both it and the source
    /// payload tree must pass protection checks before anything else.
    /// </summary>
    internal void ResumeOrLaunch(VerifiedBootstrapUpdateRequest request)
    {
        ValidateRequest(request);
        if (OperatingSystem.IsWindows()) { if (!Directory.Exists(operationsDirectory)) LocalInstallerHandoff.CreateProtectedPayloadDirectory(operationsDirectory); LocalInstallerHandoff.VerifyProtectedPayloadDirectory(operationsDirectory); LocalInstallerHandoff.VerifyProtectedPayloadTree(request.VerifiedPayloadDirectory); }
        // With no final folder, the update is prepared from scratch in protected mode, and that
        // call runs the broker itself.
        var final = ResolveWithinOperations(request.OperationId); if (!Directory.Exists(final)) { PrepareAndLaunchCore(request, protectPayload: true); return; }
        // Strict options reject a plan that does not match the wire record's shape, and a null
        // result becomes planInvalid.
        var plan = JsonSerializer.Deserialize<BootstrapUpdatePlanWire>(File.ReadAllBytes(Path.Combine(final, "bootstrap-update.json")), JsonSerializerOptions.Strict) ?? throw new InvalidDataException("edge.bootstrap.planInvalid");
        if (OperatingSystem.IsWindows()) LocalInstallerHandoff.VerifyProtectedPayloadTree(final);
        // A resume proceeds only when the stored plan matches the new request field for field. The
        // file sets are compared after an ordinal sort, with the request's separators written as
        // '/' as the plan stores them, so request order and separators do not matter but letter
        // case does.
        if (plan.SchemaVersion != 1 || plan.StopTimeout != request.StopTimeout || plan.ReadinessTimeout != request.ReadinessTimeout || plan.OperationId != request.OperationId || plan.ServiceName != "Prirelix.Edge.Service" || plan.ExpectedServiceVersion != request.ExpectedServiceVersion || plan.ExpectedRollbackServiceVersion != request.ExpectedRollbackServiceVersion || plan.Files.Count != request.Files.Count || !plan.Files.Select(static f => f.RelativePath).Order(StringComparer.Ordinal).SequenceEqual(request.Files.Select(static f => f.Replace('\\', '/')).Order(StringComparer.Ordinal))) throw new InvalidDataException("edge.bootstrap.planInvalid");
        // Each planned file must still hash to its recorded value both in the source and in the
        // staged payload.
        foreach (var expected in plan.Files)
        {
            ValidateRelativeBootstrapPath(expected.RelativePath); var source = ResolveContained(request.VerifiedPayloadDirectory, expected.RelativePath); var destination = ResolveContained(Path.Combine(final, "payload"), expected.RelativePath);
            // A staged file that is a reparse point fails the check even if its hash matches.
            if ((File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0 || expected.Sha256 != ComputeSha256(source) || expected.Sha256 != ComputeSha256(destination)) throw new InvalidDataException("edge.bootstrap.planInvalid");
        }
        broker.Run(request.OperationId); applicationLifetime.StopApplication();
    }
    /// <summary>
    /// On-disk shape of bootstrap-update.json. SchemaVersion is written as 1, and a resume rejects
    /// any other value.
    /// </summary>
    private sealed record BootstrapUpdatePlanWire(int SchemaVersion, string OperationId, string ServiceName, string ExpectedServiceVersion, string ExpectedRollbackServiceVersion, TimeSpan StopTimeout, TimeSpan ReadinessTimeout, IReadOnlyList<BootstrapUpdatePlanFile> Files);
    /// <summary>
    /// Sha256 is lowercase hex, as produced by ComputeSha256.
    /// </summary>
    private sealed record BootstrapUpdatePlanFile(string RelativePath, string Sha256);
    /// <summary>
    /// Duplicate files are detected ignoring case, so "Prirelix.Edge.Host/a.dll" and
    /// "prirelix.edge.host/A.dll" together are rejected. An empty file list or a zero or negative
    /// timeout is also rejected.
    /// </summary>
    private static void ValidateRequest(VerifiedBootstrapUpdateRequest request) { if (!LocalOperationId.IsValid(request.OperationId) || request.OperationId.Length > 64 || string.IsNullOrWhiteSpace(request.ExpectedServiceVersion) || string.IsNullOrWhiteSpace(request.ExpectedRollbackServiceVersion) || request.StopTimeout <= TimeSpan.Zero || request.ReadinessTimeout <= TimeSpan.Zero || request.Files.Count == 0 || request.Files.Distinct(StringComparer.OrdinalIgnoreCase).Count() != request.Files.Count || !Path.IsPathFullyQualified(request.VerifiedPayloadDirectory)) throw new ArgumentException("Invalid verified bootstrap update request.", nameof(request)); }
    /// <summary>
    /// Allowed paths start with "Prirelix.Edge.Service" or "Prirelix.Edge.Host" plus either
    /// separator, matched with exact case. They contain no "." or ".." segment, no NUL, and are not
    /// rooted. Any file name starting with "Prirelix.Edge.Updater" is refused in either folder.
    /// </summary>
    private static void ValidateRelativeBootstrapPath(string path) { if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.IndexOf('\0') >= 0 || path.Split('/', '\\', StringSplitOptions.RemoveEmptyEntries).Any(static segment => segment is "." or "..") || Path.GetFileName(path).StartsWith("Prirelix.Edge.Updater", StringComparison.OrdinalIgnoreCase) || (!path.StartsWith("Prirelix.Edge.Service/", StringComparison.Ordinal) && !path.StartsWith("Prirelix.Edge.Service\\", StringComparison.Ordinal) && !path.StartsWith("Prirelix.Edge.Host/", StringComparison.Ordinal) && !path.StartsWith("Prirelix.Edge.Host\\", StringComparison.Ordinal))) throw new InvalidOperationException("edge.bootstrap.pathNotAllowed"); }
    private string ResolveWithinOperations(string operationId) => ResolveContained(operationsDirectory, operationId);
    /// <summary>
    /// The candidate must lie strictly below the root, because the root itself fails the
    /// separator-suffixed prefix test. For example, root C:\s with "op1" gives C:\s\op1, which is
    /// accepted, while "..\x" gives C:\x and a rooted path replaces the root entirely, both of
    /// which throw pathEscapes.
    /// </summary>
    private static string ResolveContained(string root, string relativePath) { var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); var candidate = Path.GetFullPath(Path.Combine(fullRoot, relativePath)); if (!candidate.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("edge.bootstrap.pathEscapes"); return candidate; }
    /// <summary>
    /// Returns 64 lowercase hex characters.
    /// </summary>
    private static string ComputeSha256(string path) { using var stream = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(); }
    /// <summary>
    /// A random 32-hex-character suffix with CreateNew keeps the temporary name from reusing an
    /// existing file. Write-through plus Flush(true) puts the bytes on disk before the replace. The
    /// finally block removes the temporary file if the replace did not consume it.
    /// </summary>
    private static void WritePlanAtomically(string path, byte[] payload) { var temporary = path + ".tmp-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(); try { using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(payload); stream.Flush(true); } DurableAtomicFile.Replace(temporary, path); } finally { if (File.Exists(temporary)) File.Delete(temporary); } }
    /// <summary>
    /// Only non-fatal errors are swallowed, so a failed cleanup never hides the exception the
    /// caller is rethrowing.
    /// </summary>
    private static void TryDeleteDirectory(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch (Exception exception) when (!IsFatal(exception)) { } }
    private static bool IsFatal(Exception exception) => exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
}
