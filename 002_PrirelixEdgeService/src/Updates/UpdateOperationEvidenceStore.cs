/*
 * Stores the evidence for one update operation as a checksummed JSON envelope in a file that must
 * be named update-operation.json, and reads it back as not found, corrupt or loaded. Save checks
 * the identifiers and hashes a canonical form of every field with SHA-256. It writes the result to
 * a random temp file with write-through, then moves it into place with DurableAtomicFile.Replace.
 * Load parses under strict JSON options, checks every field again, recomputes the checksum and
 * compares it in fixed time. When a local bundle is present, both directions also pass the
 * evidence to LocalInstallerHandoff in the same directory.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Prirelix.Edge.Service.Updates;

internal sealed record UpdateOperationEvidence(
    string OperationId,
    string CurrentReleaseId,
    string TargetReleaseId,
    UpdateMigrationClass MigrationClass,
    InstalledBundleEvidence? LocalBundle = null,
    IReadOnlyList<StorageSnapshot>? Snapshots = null,
    bool Attempted = false);

/// <summary>
/// Evidence is non-null only for the Loaded outcome; NotFound and Corrupt carry null.
/// </summary>
internal sealed record UpdateOperationEvidenceLoadResult(
    UpdateOperationEvidenceLoadOutcome Outcome,
    UpdateOperationEvidence? Evidence)
{
    internal static UpdateOperationEvidenceLoadResult NotFound { get; } = new(UpdateOperationEvidenceLoadOutcome.NotFound, null);
    internal static UpdateOperationEvidenceLoadResult Corrupt { get; } = new(UpdateOperationEvidenceLoadOutcome.Corrupt, null);
    internal static UpdateOperationEvidenceLoadResult Loaded(UpdateOperationEvidence evidence) =>
        new(UpdateOperationEvidenceLoadOutcome.Loaded, evidence);
}

internal sealed class UpdateOperationEvidenceStore
{
    /// <summary>
    /// Load rejects any envelope whose schema_version differs, so changing this value makes every
    /// existing file load as Corrupt.
    /// </summary>
    private const int SchemaVersion = 2;
    private const string EvidenceFileName = "update-operation.json";
    private readonly string evidencePath;

    /// <summary>
    /// The path must be fully qualified and must end in exactly update-operation.json under an
    /// ordinal comparison, so "Update-Operation.json" is rejected.
    /// </summary>
    internal UpdateOperationEvidenceStore(string evidencePath)
    {
        if (string.IsNullOrWhiteSpace(evidencePath) || !Path.IsPathFullyQualified(evidencePath)) throw new ArgumentException("The update evidence path must be fully qualified.", nameof(evidencePath));
        this.evidencePath = Path.GetFullPath(evidencePath);
        if (!string.Equals(Path.GetFileName(this.evidencePath), EvidenceFileName, StringComparison.Ordinal)) throw new ArgumentException("The update evidence file name is invalid.", nameof(evidencePath));
    }

    /// <summary>
    /// A missing file is NotFound. Any other failure to produce valid evidence yields Corrupt
    /// instead of throwing, except for the exceptions IsFatal names.
    /// </summary>
    internal UpdateOperationEvidenceLoadResult Load()
    {
        if (!File.Exists(evidencePath)) return UpdateOperationEvidenceLoadResult.NotFound;
        try {
            var envelope = JsonSerializer.Deserialize<UpdateOperationEvidenceEnvelope>(File.ReadAllBytes(evidencePath), JsonOptions);
            // Enforces the same identifier rules as Save, including that the current and target
            // releases differ. It then recomputes the checksum from the parsed fields and the
            // parsed migration enum, so any edit to a stored field makes the file Corrupt.
            if (envelope is null || envelope.SchemaVersion != SchemaVersion
                || !Releases.LocalOperationId.IsValid(envelope.OperationId)
                || !Releases.ReleaseDirectoryName.IsValidReleaseId(envelope.CurrentReleaseId)
                || !Releases.ReleaseDirectoryName.IsValidReleaseId(envelope.TargetReleaseId)
                || string.Equals(envelope.CurrentReleaseId, envelope.TargetReleaseId, StringComparison.Ordinal)
                || !Enum.TryParse<UpdateMigrationClass>(envelope.MigrationClass, out var migration)
                || !FixedTimeChecksumEquals(envelope, ComputeChecksum(envelope.OperationId, envelope.CurrentReleaseId, envelope.TargetReleaseId, migration, envelope.LocalBundle, envelope.Snapshots, envelope.Attempted)))
                return UpdateOperationEvidenceLoadResult.Corrupt;
            var evidence = new UpdateOperationEvidence(envelope.OperationId, envelope.CurrentReleaseId,
                envelope.TargetReleaseId, migration, envelope.LocalBundle, envelope.Snapshots, envelope.Attempted);
            // Any non-fatal exception thrown by this bundle verification is caught below and
            // reported as Corrupt.
            if (evidence.LocalBundle is not null) new LocalInstallerHandoff(Path.GetDirectoryName(evidencePath)!).VerifyEvidence(evidence, new Releases.DpapiStagedReleaseVerificationProof());
            return UpdateOperationEvidenceLoadResult.Loaded(evidence);
        } catch (Exception exception) when (!IsFatal(exception)) {
            return UpdateOperationEvidenceLoadResult.Corrupt;
        }
    }

    /// <summary>
    /// Throws InvalidOperationException with the code edge.update.evidenceInvalid for invalid or
    /// equal release identifiers, before anything is written.
    /// </summary>
    internal void Save(UpdateOperationEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        if (!Releases.LocalOperationId.IsValid(evidence.OperationId) || !Releases.ReleaseDirectoryName.IsValidReleaseId(evidence.CurrentReleaseId)
            || !Releases.ReleaseDirectoryName.IsValidReleaseId(evidence.TargetReleaseId) || string.Equals(evidence.CurrentReleaseId, evidence.TargetReleaseId, StringComparison.Ordinal)) throw new InvalidOperationException("edge.update.evidenceInvalid");
        var envelope = new UpdateOperationEvidenceEnvelope(SchemaVersion, evidence.OperationId, evidence.CurrentReleaseId,
            evidence.TargetReleaseId, evidence.MigrationClass.ToString(),
            ComputeChecksum(evidence.OperationId, evidence.CurrentReleaseId, evidence.TargetReleaseId, evidence.MigrationClass, evidence.LocalBundle, evidence.Snapshots, evidence.Attempted),
            evidence.LocalBundle, evidence.Snapshots, evidence.Attempted);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOptions);
        var directory = Path.GetDirectoryName(evidencePath)!;
        // The temp file sits in the target directory with 32 random lowercase hex characters in
        // its name. FileMode.CreateNew fails rather than overwrite an existing file.
        var tempPath = Path.Combine(directory, ".update-operation-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() + ".tmp");
        try {
            Directory.CreateDirectory(directory);
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
                stream.Write(bytes.AsSpan());
                // Flushing to disk before the replace means the new content is durable by the time
                // it takes the place of the old file.
                stream.Flush(true);
            }
            Releases.DurableAtomicFile.Replace(tempPath, evidencePath);
            // The handoff evidence is written after the main file is replaced. If this call
            // throws, the new update-operation.json is already in place.
            if (evidence.LocalBundle is not null) new LocalInstallerHandoff(directory).SaveEvidence(evidence, new Releases.DpapiStagedReleaseVerificationProof());
        } finally {
            // TryDelete checks for existence first, so this does nothing once the temp file has
            // been moved away.
            TryDelete(tempPath);
        }
    }

    /// <summary>
    /// Joins the literal 2, the ids, the enum name, the JSON of the bundle and snapshots ("null"
    /// when absent) and "True" or "False" with newlines. For example:
    /// 2\nop\ncur\ntgt\nName\nnull\nnull\nFalse. The result is 64 lowercase hex characters.
    /// </summary>
    private static string ComputeChecksum(string operationId, string currentReleaseId, string targetReleaseId,
        UpdateMigrationClass migrationClass, InstalledBundleEvidence? localBundle = null, IReadOnlyList<StorageSnapshot>? snapshots = null, bool attempted = false)
    {
        var canonical = string.Join('\n', 2, operationId, currentReleaseId, targetReleaseId, migrationClass,
            JsonSerializer.Serialize(localBundle, JsonOptions), JsonSerializer.Serialize(snapshots, JsonOptions), attempted);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    /// <summary>
    /// A malformed or odd-length stored hex string raises FormatException and counts as a mismatch.
    /// FixedTimeEquals also returns false when the lengths differ.
    /// </summary>
    private static bool FixedTimeChecksumEquals(UpdateOperationEvidenceEnvelope envelope, string expected)
    {
        try {
            var actual = Convert.FromHexString(envelope.ChecksumSha256);
            var wanted = Convert.FromHexString(expected);
            return CryptographicOperations.FixedTimeEquals(actual, wanted);
        } catch (FormatException) {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch (Exception exception) when (!IsFatal(exception)) {/* Best-effort cleanup. */}
    }

    /// <summary>
    /// Only these three exception types escape Load and TryDelete. All others are absorbed.
    /// </summary>
    private static bool IsFatal(Exception exception) => exception is OutOfMemoryException or StackOverflowException or AccessViolationException;

    /// <summary>
    /// Strict options reject unmapped and duplicate JSON properties, so a file with extra fields
    /// loads as Corrupt.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = JsonSerializerOptions.Strict;

    /// <summary>
    /// The on-disk shape uses snake_case names. The first six properties are required, while a
    /// missing bundle, missing snapshots or missing attempted flag fall back to null or false.
    /// </summary>
    private sealed record UpdateOperationEvidenceEnvelope(
        [property: JsonPropertyName("schema_version"), JsonRequired] int SchemaVersion,
        [property: JsonPropertyName("operation_id"), JsonRequired] string OperationId,
        [property: JsonPropertyName("current_release_id"), JsonRequired] string CurrentReleaseId,
        [property: JsonPropertyName("target_release_id"), JsonRequired] string TargetReleaseId,
        [property: JsonPropertyName("migration_class"), JsonRequired] string MigrationClass,
        [property: JsonPropertyName("checksum_sha256"), JsonRequired] string ChecksumSha256,
        [property: JsonPropertyName("local_bundle")] InstalledBundleEvidence? LocalBundle = null,
        [property: JsonPropertyName("snapshots")] IReadOnlyList<StorageSnapshot>? Snapshots = null,
        [property: JsonPropertyName("attempted")] bool Attempted = false);
}
