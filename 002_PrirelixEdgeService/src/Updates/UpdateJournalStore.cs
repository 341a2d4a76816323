/*
 * Keeps the history of one update operation as a JSON file and appends state transitions to it.
 * Load reports NotFound, Loaded or Corrupt instead of throwing. Append builds on Load: it reloads
 * the file, continues the current operation or starts a new one, checks the transition, and
 * rewrites the whole snapshot. Every write first goes to a temporary file in the same directory,
 * which then replaces the journal.
 */
using System.Buffers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Prirelix.Edge.Service.Releases;

namespace Prirelix.Edge.Service.Updates;

internal sealed class UpdateJournalStore
{
    private const string JournalFileName = "update-journal.json";
    private readonly string journalPath;
    private readonly IUpdateJournalFileSystem fileSystem;

    internal UpdateJournalStore(string journalPath) : this(journalPath, new UpdateJournalFileSystem()) { }

    internal UpdateJournalStore(string journalPath, IUpdateJournalFileSystem fileSystem)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        // The path must be fully qualified and end in exactly update-journal.json, compared
        // ordinally, with a parent directory; anything else throws InvalidPath.
        if (string.IsNullOrWhiteSpace(journalPath) || !Path.IsPathFullyQualified(journalPath)) throw new UpdateJournalException(UpdateJournalFailureReason.InvalidPath);
        var full = Path.GetFullPath(journalPath);
        if (!string.Equals(Path.GetFileName(full), JournalFileName, StringComparison.Ordinal) || string.IsNullOrEmpty(Path.GetDirectoryName(full))) throw new UpdateJournalException(UpdateJournalFailureReason.InvalidPath);
        this.journalPath = full;
        this.fileSystem = fileSystem;
    }

    internal UpdateJournalLoadResult Load()
    {
        try
        {
            if (!fileSystem.FileExists(journalPath)) return UpdateJournalLoadResult.NotFound;
            // Any non-fatal failure here, including a read or parse error, is reported as Corrupt
            // rather than thrown.
            return UpdateJournalLoadResult.Loaded(UpdateJournalJson.Deserialize(fileSystem.ReadAllBytes(journalPath)));
        }
        catch (Exception exception) when (!IsFatal(exception)) { return UpdateJournalLoadResult.Corrupt; }
    }

    internal UpdateJournalSnapshot Append(string operationId, UpdateOperationState toState, DateTimeOffset recordedAt)
    {
        if (!LocalOperationId.IsValid(operationId)) throw new UpdateJournalException(UpdateJournalFailureReason.InvalidOperationId);
        var loaded = Load();
        // A corrupt journal is not overwritten; Append throws MalformedJournal before anything is
        // saved.
        if (loaded.Outcome == UpdateJournalLoadOutcome.Corrupt) throw new UpdateJournalException(UpdateJournalFailureReason.MalformedJournal);
        // A finished operation counts as no history, so the next Append starts fresh: its first
        // state must be a valid step from Idle and gets sequence number 1.
        var previous = loaded.Outcome == UpdateJournalLoadOutcome.Loaded && !UpdateOperationStateTransitions.IsTerminal(loaded.Snapshot!.CurrentState) ? loaded.Snapshot : null;
        List<UpdateJournalEntry> entries;
        if (previous is null)
        {
            UpdateOperationStateTransitions.RequireValid(UpdateOperationState.Idle, toState);
            entries = [new UpdateJournalEntry(1, toState, recordedAt)];
        }
        else
        {
            if (!string.Equals(previous.OperationId, operationId, StringComparison.Ordinal)) throw new UpdateJournalException(UpdateJournalFailureReason.OperationIdMismatch);
            UpdateOperationStateTransitions.RequireValid(previous.CurrentState, toState);
            // Sequence numbers continue from the entry count, e.g. three existing entries give the
            // new one number 4.
            entries = [.. previous.Entries, new UpdateJournalEntry(previous.Entries.Count + 1, toState, recordedAt)];
        }
        var updated = new UpdateJournalSnapshot(operationId, entries);
        Save(updated);
        return updated;
    }

    private void Save(UpdateJournalSnapshot snapshot)
    {
        var data = UpdateJournalJson.Serialize(snapshot);
        var directory = Path.GetDirectoryName(journalPath)!;
        // Sixteen random bytes give a 32-character lowercase hex suffix, which makes a clash
        // between temporary names unlikely.
        var temporary = Path.Combine(directory, ".update-journal-" + CreateSecureSuffix() + ".tmp");
        // Journal exceptions pass through unchanged, other non-fatal errors are wrapped as
        // WriteFailure, and the temporary file is deleted whatever the outcome.
        try
        {
            fileSystem.CreateDirectory(directory);
            fileSystem.WriteAllBytesDurably(temporary, data);
            fileSystem.ReplaceFileAtomically(temporary, journalPath);
        }
        catch (UpdateJournalException) { throw; }
        catch (Exception exception) when (!IsFatal(exception)) { throw new UpdateJournalException(UpdateJournalFailureReason.WriteFailure, exception); }
        finally { TryDeleteTemporaryFile(temporary); }
    }

    private void TryDeleteTemporaryFile(string temporaryPath)
    {
        // Errors while deleting are swallowed so that cleanup cannot replace the outcome of the
        // write.
        try { fileSystem.DeleteFile(temporaryPath); }
        catch (Exception exception) when (!IsFatal(exception)) { }
    }

    private static string CreateSecureSuffix() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private static bool IsFatal(Exception exception) => exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
}
