/*
 * Keeps a bounded JSON-lines log of module crashes in the given logs directory. Each Record call
 * serializes the entry outside the lock. Then, under the lock, it reads the existing file, appends
 * the new line, keeps only the newest 200 and rewrites the whole file through a temporary file
 * that is moved into place. A failed read counts as an empty log, while a failed write surfaces as
 * ModuleCrashEvidenceStoreException.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Prirelix.Edge.Service.Supervision.CrashEvidence;

internal sealed class ModuleCrashEvidenceRecorder
{
    internal const int MaxEntries = 200;
    private const string FileName = "crash-evidence.jsonl";

    private readonly string filePath;
    /// <summary>
    /// Guards the read-modify-write for this instance only; separate recorders on one directory do
    /// not share it.
    /// </summary>
    private readonly object gate = new();

    internal ModuleCrashEvidenceRecorder(string logsDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logsDirectory);
        filePath = Path.Combine(logsDirectory, FileName);
    }

    internal void Record(ModuleCrashEvidenceEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var serialized = Serialize(entry);
        lock (gate)
        {
            var lines = ReadExistingLines();
            lines.Add(serialized);

            // The oldest lines are dropped first: 200 stored plus one new gives 201, so index 0 is
            // removed.
            if (lines.Count > MaxEntries)
            {
                lines.RemoveRange(0, lines.Count - MaxEntries);
            }

            WriteAtomically(lines);
        }
    }

    private List<string> ReadExistingLines()
    {
        try
        {
            // Blank lines are skipped, so the trailing newline written later adds no empty entry;
            // if the file cannot be read, the next write replaces it.
            return File.Exists(filePath)
                ? File.ReadAllLines(filePath).Where(line => line.Length > 0).ToList()
                : [];
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            return [];
        }
    }

    private void WriteAtomically(List<string> lines)
    {
        var directory = Path.GetDirectoryName(filePath);
        // A fresh name per write avoids clashing with leftovers, and the log is replaced only by
        // the move after the full text is written.
        var temporaryPath = $"{filePath}.tmp-{Guid.NewGuid():N}";

        try
        {
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(
                temporaryPath,
                string.Join('\n', lines) + '\n',
                new UTF8Encoding(false));
            File.Move(temporaryPath, filePath, overwrite: true);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            TryDeleteTempFile(temporaryPath);
            throw new ModuleCrashEvidenceStoreException(exception);
        }
    }

    private static string Serialize(ModuleCrashEvidenceEntry entry)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            // Converted to UTC before round-trip formatting, so every line uses the same offset.
            writer.WriteString("timestamp", entry.DetectedAt.UtcDateTime.ToString(
                "O",
                CultureInfo.InvariantCulture));
            writer.WriteString("module_id", entry.ModuleId);
            // Null exit code and backoff are written as explicit JSON nulls, so each line carries
            // the same keys.
            if (entry.ExitCode is { } exit)
            {
                writer.WriteNumber("exit_code", exit);
            }
            else
            {
                writer.WriteNull("exit_code");
            }

            writer.WriteString("decision", entry.Decision.ToString());
            writer.WriteString("phase", entry.Phase.ToString());
            writer.WriteNumber("attempt_number", entry.AttemptNumber);
            if (entry.BackoffSeconds is { } backoff)
            {
                writer.WriteNumber("backoff_seconds", backoff);
            }
            else
            {
                writer.WriteNull("backoff_seconds");
            }

            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void TryDeleteTempFile(string tempPath)
    {
        try
        {
            File.Delete(tempPath);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
        }
    }

    /// <summary>
    /// Only these three pass through the catch filters; any other exception is swallowed or
    /// wrapped.
    /// </summary>
    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
}
