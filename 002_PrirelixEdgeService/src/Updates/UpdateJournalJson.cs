/*
 * Converts an update journal snapshot to a fixed JSON shape with a SHA-256 checksum, and parses
 * that JSON back under strict rules. Both directions run ValidateSnapshot, which requires a valid
 * operation id, at least one entry, sequences 1..n, zero-offset timestamps, and a legal state
 * transition at every step, starting from Idle. The checksum is taken over a newline-separated
 * text built from the snapshot fields, not over the JSON bytes, so whitespace or property order in
 * the file does not affect it. On read, non-fatal failures become MalformedJournal.
 * ChecksumMismatch is raised only after the structure has already validated.
 */
using System.Buffers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Prirelix.Edge.Service.Releases;

namespace Prirelix.Edge.Service.Updates;

internal sealed class UpdateJournalException : Exception
{
    /// <summary>
    /// The exception message is always the same diagnostic code; callers tell failures apart
    /// through Reason.
    /// </summary>
    public UpdateJournalException(UpdateJournalFailureReason reason, Exception? inner = null) : base(UpdateServiceDiagnosticCodes.JournalFailure, inner)
    {
        Reason = reason;
    }

    internal UpdateJournalFailureReason Reason { get; }
}

internal static class UpdateJournalJson
{
    /// <summary>
    /// Whole seconds only, so 12:00:00.750Z is written as 12:00:00Z; the checksum uses the same
    /// formatting, so it still matches after a round trip.
    /// </summary>
    private const string RecordedAtFormat = "yyyy-MM-ddTHH:mm:ss'Z'";

    internal static byte[] Serialize(UpdateJournalSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ValidateSnapshot(snapshot);
        // The snapshot is validated before this, so an invalid snapshot is never written.
        var checksum = ComputeChecksum(snapshot);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schema_version", UpdateJournalSnapshot.CurrentSchemaVersion);
            writer.WriteString("operation_id", snapshot.OperationId);
            writer.WriteStartArray("entries");
            foreach (var entry in snapshot.Entries)
            {
                writer.WriteStartObject();
                writer.WriteNumber("sequence", entry.Sequence);
                // The state is written as its enum name, which Parse later reads back
                // case-sensitively.
                writer.WriteString("state", entry.State.ToString());
                writer.WriteString("recorded_at", FormatRecordedAt(entry.RecordedAt));
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteString("checksum_sha256", checksum);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    internal static UpdateJournalSnapshot Deserialize(ReadOnlySpan<byte> utf8Json)
    {
        // Empty input is rejected up front, so it never reaches the parser.
        if (utf8Json.IsEmpty) throw new UpdateJournalException(UpdateJournalFailureReason.MalformedJournal);
        try
        {
            // The span is copied because Parse needs memory it can keep. MaxDepth 6 leaves room
            // for root, entries array and entry objects. Comments and trailing commas are
            // rejected.
            using var document = JsonDocument.Parse(utf8Json.ToArray(), new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 6 });
            return Parse(document.RootElement);
        }
        catch (UpdateJournalException) { throw; }
        catch (Exception exception) when (!IsFatal(exception)) { throw new UpdateJournalException(UpdateJournalFailureReason.MalformedJournal, exception); }
    }

    private static UpdateJournalSnapshot Parse(JsonElement root)
    {
        // The root must have exactly these four properties, with no extras and no duplicates.
        RequireObjectWithKnownProperties(root, "schema_version", "operation_id", "entries", "checksum_sha256");
        var version = RequireProperty(root, "schema_version");
        if (version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var schemaVersion) || schemaVersion != UpdateJournalSnapshot.CurrentSchemaVersion) throw new UpdateJournalException(UpdateJournalFailureReason.MalformedJournal);
        var operationId = RequireString(root, "operation_id");
        var entriesElement = RequireProperty(root, "entries");
        if (entriesElement.ValueKind != JsonValueKind.Array) throw new UpdateJournalException(UpdateJournalFailureReason.MalformedJournal);

        var entries = new List<UpdateJournalEntry>();
        // Sequences must count up from 1 in array order; for example [1,2,4] fails on the third
        // element.
        var expectedSequence = 1;
        foreach (var element in entriesElement.EnumerateArray())
        {
            RequireObjectWithKnownProperties(element, "sequence", "state", "recorded_at");
            var sequenceElement = RequireProperty(element, "sequence");
            if (sequenceElement.ValueKind != JsonValueKind.Number || !sequenceElement.TryGetInt32(out var sequence) || sequence != expectedSequence) throw new UpdateJournalException(UpdateJournalFailureReason.MalformedJournal);
            // Idle is refused here because ValidateSnapshot treats it as the implicit state before
            // the first entry.
            if (!Enum.TryParse<UpdateOperationState>(RequireString(element, "state"), ignoreCase: false, out var state) || !Enum.IsDefined(state) || state == UpdateOperationState.Idle) throw new UpdateJournalException(UpdateJournalFailureReason.MalformedJournal);
            // These styles give a zero offset, which ValidateSnapshot requires.
            if (!DateTimeOffset.TryParseExact(RequireString(element, "recorded_at"), RecordedAtFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var recordedAt)) throw new UpdateJournalException(UpdateJournalFailureReason.MalformedJournal);
            entries.Add(new UpdateJournalEntry(sequence, state, recordedAt));
            expectedSequence++;
        }

        var checksum = RequireString(root, "checksum_sha256");
        var snapshot = new UpdateJournalSnapshot(operationId, entries);
        // Empty entry lists and illegal transitions are reported as MalformedJournal before the
        // checksum is compared.
        ValidateSnapshot(snapshot);
        // The format check runs before FromHexString, so an uppercase or wrong-length digest
        // counts as a mismatch. FixedTimeEquals then compares the two 32-byte digests.
        if (!IsLowerHexDigest(checksum) || !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(checksum), Convert.FromHexString(ComputeChecksum(snapshot)))) throw new UpdateJournalException(UpdateJournalFailureReason.ChecksumMismatch);
        return snapshot;
    }

    private static void ValidateSnapshot(UpdateJournalSnapshot snapshot)
    {
        if (!LocalOperationId.IsValid(snapshot.OperationId) || snapshot.Entries.Count == 0) throw new UpdateJournalException(UpdateJournalFailureReason.MalformedJournal);
        var previous = UpdateOperationState.Idle;
        for (var i = 0; i < snapshot.Entries.Count; i++)
        {
            var entry = snapshot.Entries[i];
            // Serialize also rejects a non-zero offset, even though FormatRecordedAt could convert
            // it.
            if (entry.Sequence != i + 1 || entry.RecordedAt.Offset != TimeSpan.Zero || !UpdateOperationStateTransitions.IsValid(previous, entry.State)) throw new UpdateJournalException(UpdateJournalFailureReason.MalformedJournal);
            previous = entry.State;
        }
    }

    private static string FormatRecordedAt(DateTimeOffset value) => value.ToUniversalTime().ToString(RecordedAtFormat, CultureInfo.InvariantCulture);

    private static string ComputeChecksum(UpdateJournalSnapshot snapshot)
    {
        var builder = new StringBuilder();
        // The text is the marker 1 and the operation id, then for each entry its sequence, state
        // name and formatted time, with every field followed by a newline.
        builder.Append(1).Append('\n').Append(snapshot.OperationId).Append('\n');
        foreach (var entry in snapshot.Entries) builder.Append(entry.Sequence).Append('\n').Append(entry.State).Append('\n').Append(FormatRecordedAt(entry.RecordedAt)).Append('\n');
        // The result is 64 lowercase hex characters, the only form IsLowerHexDigest accepts.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant();
    }

    private static bool IsLowerHexDigest(string value) => value.Length == 64 && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static JsonElement RequireProperty(JsonElement root, string name)
    {
        // A JSON null counts the same as a missing property.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind is JsonValueKind.Null) throw new UpdateJournalException(UpdateJournalFailureReason.MalformedJournal);
        return value;
    }

    private static string RequireString(JsonElement root, string name)
    {
        var value = RequireProperty(root, name);
        // An empty string is rejected as well as any non-string kind.
        if (value.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(value.GetString())) throw new UpdateJournalException(UpdateJournalFailureReason.MalformedJournal);
        return value.GetString()!;
    }

    private static void RequireObjectWithKnownProperties(JsonElement element, params ReadOnlySpan<string> knownNames)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new UpdateJournalException(UpdateJournalFailureReason.MalformedJournal);
        // Duplicate names are rejected so that only one value can be read for each property.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!seen.Add(property.Name)) throw new UpdateJournalException(UpdateJournalFailureReason.MalformedJournal);
            var known = false;
            foreach (var name in knownNames) if (string.Equals(name, property.Name, StringComparison.Ordinal)) known = true;
            if (!known) throw new UpdateJournalException(UpdateJournalFailureReason.MalformedJournal);
        }
        // Every name here is known and unique, so an equal count means every required property is
        // present.
        if (seen.Count != knownNames.Length) throw new UpdateJournalException(UpdateJournalFailureReason.MalformedJournal);
    }

    /// <summary>
    /// These exceptions escape Deserialize unwrapped instead of becoming MalformedJournal.
    /// </summary>
    private static bool IsFatal(Exception exception) => exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
}
