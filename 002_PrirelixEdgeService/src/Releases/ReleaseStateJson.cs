using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Prirelix.Edge.Service.Releases;

/// <summary>
/// Reads and writes one activation state file. As in the update journal, the checksum covers a
/// canonical text form, so whitespace or property order never changes it.
/// </summary>
internal static class ReleaseStateJson
{
    /// <summary>
    /// Second precision in UTC; sub-second parts of ActivatedAt are dropped on write.
    /// </summary>
    private const string ActivatedAtFormat = "yyyy-MM-ddTHH:mm:ss'Z'";

    /// <summary>
    /// In ordinal order, as the property names of a file are compared against it.
    /// </summary>
    private static readonly string[] KnownProperties = ["activated_at", "checksum_sha256", "release_id", "schema_version"];

    internal static byte[] Serialize(ReleaseActivationState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // An invalid id is never written with a matching checksum.
        if (!ReleaseDirectoryName.IsValidReleaseId(state.ReleaseId))
        {
            throw new ReleaseStateStoreException(ReleaseStateStoreFailureReason.InvalidState);
        }

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schema_version", ReleaseActivationState.CurrentSchemaVersion);
            writer.WriteString("release_id", state.ReleaseId);
            writer.WriteString("activated_at", FormatActivatedAt(state.ActivatedAt));
            writer.WriteString("checksum_sha256", ComputeChecksum(state.ReleaseId, state.ActivatedAt));
            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    internal static ReleaseActivationState Deserialize(ReadOnlySpan<byte> utf8Json) =>
        Parse(utf8Json, ReleaseDirectoryName.IsValidReleaseId);

    /// <summary>
    /// Also accepts the legacy "rel_" ids, which the identity upgrade replaces.
    /// </summary>
    internal static ReleaseActivationState DeserializeForIdentityUpgrade(byte[] utf8Json) =>
        Parse(utf8Json, id => ReleaseDirectoryName.IsValidReleaseId(id) || LegacyReleaseIdentity.IsValid(id));

    private static ReleaseActivationState Parse(ReadOnlySpan<byte> utf8Json, Func<string, bool> isValidId)
    {
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(utf8Json.ToArray(), new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 2 });
            root = document.RootElement.Clone();
        }
        catch (JsonException exception)
        {
            throw new ReleaseStateStoreException(ReleaseStateStoreFailureReason.MalformedState, exception);
        }

        // Exactly the four known properties, each once.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.EnumerateObject().Select(property => property.Name).Order(StringComparer.Ordinal)
                .SequenceEqual(KnownProperties, StringComparer.Ordinal) ||
            root.GetProperty("schema_version") is not { ValueKind: JsonValueKind.Number } version ||
            !version.TryGetInt32(out var schemaVersion) ||
            schemaVersion != ReleaseActivationState.CurrentSchemaVersion ||
            RequireString(root, "release_id") is not { } releaseId || !isValidId(releaseId) ||
            RequireString(root, "activated_at") is not { } activatedAtText ||
            !DateTimeOffset.TryParseExact(activatedAtText, ActivatedAtFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var activatedAt) ||
            RequireString(root, "checksum_sha256") is not { } checksum)
        {
            throw new ReleaseStateStoreException(ReleaseStateStoreFailureReason.MalformedState);
        }

        // Uppercase hex is rejected even with the right digest; the comparison runs in fixed time.
        if (checksum.Length != 64 || checksum.Any(character => character is not (>= '0' and <= '9' or >= 'a' and <= 'f')) ||
            !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(checksum), Convert.FromHexString(ComputeChecksum(releaseId, activatedAt))))
        {
            throw new ReleaseStateStoreException(ReleaseStateStoreFailureReason.ChecksumMismatch);
        }

        return new ReleaseActivationState(releaseId, activatedAt);
    }

    private static string? RequireString(JsonElement root, string name)
    {
        var value = root.GetProperty(name);
        return value.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(value.GetString()) ? value.GetString() : null;
    }

    private static string FormatActivatedAt(DateTimeOffset value) =>
        value.ToUniversalTime().ToString(ActivatedAtFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Each field ends with a newline so the schema version, id and timestamp stay separate in the
    /// hashed text.
    /// </summary>
    private static string ComputeChecksum(string releaseId, DateTimeOffset activatedAt)
    {
        var canonical = $"{ReleaseActivationState.CurrentSchemaVersion}\n{releaseId}\n{FormatActivatedAt(activatedAt)}\n";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }
}
