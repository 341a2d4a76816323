/*
 * Copies a subset of structured log records into the Windows Application Event Log: records whose
 * operation is service.lifecycle, and any WARN or ERROR record. The record's level picks both the
 * event id and the entry type, and the JSON line itself becomes the message text. Writing goes
 * through IWindowsEventLogWriter, so a test writer can replace the real EventLog-backed one.
 */
using System.Diagnostics;
using System.Text;
using Prirelix.Edge.Contracts.Diagnostics;

namespace Prirelix.Edge.Service.Diagnostics;

/// <summary>
/// Projects lifecycle and warning/error structured log records into the fixed Application
/// Event Log source <c>Prirelix.Edge.Service</c>. The ProgramData file sink remains the
/// complete diagnostic evidence store; this sink is a bounded escalation channel.
/// </summary>
internal sealed class WindowsEventLogStructuredLogSink : IStructuredLogSink
{
    internal const string SourceName = "Prirelix.Edge.Service";
    internal const string LogName = "Application";
    /// <summary>
    /// Fixed ids: 1000 for lifecycle and information entries, 1001 for warnings and 1002 for
    /// errors.
    /// </summary>
    internal const int LifecycleEventId = 1000;
    internal const int WarningEventId = 1001;
    internal const int ErrorEventId = 1002;

    /// <summary>
    /// throwOnInvalidBytes is true, so malformed UTF-8 throws DecoderFallbackException instead of
    /// being replaced with U+FFFD.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private readonly IWindowsEventLogWriter writer;

    internal WindowsEventLogStructuredLogSink()
        : this(new SystemWindowsEventLogWriter())
    {
    }

    internal WindowsEventLogStructuredLogSink(IWindowsEventLogWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    public void Write(StructuredLogRecord record, ReadOnlyMemory<byte> utf8JsonLine)
    {
        ArgumentNullException.ThrowIfNull(record);
        // The filter runs before the empty-line check, so an empty line for a filtered-out record
        // is ignored rather than raising IOException.
        if (!ShouldWrite(record))
        {
            return;
        }

        if (utf8JsonLine.IsEmpty)
        {
            throw new IOException("Structured Event Log line is empty.");
        }

        // The whole JSON line becomes the entry message.
        var message = StrictUtf8.GetString(utf8JsonLine.Span);
        writer.Write(new WindowsEventLogEntry(
            ResolveEventId(record),
            ResolveKind(record),
            message));
    }

    internal static bool ShouldWrite(StructuredLogRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Levels are compared ordinally and case-sensitively, so "warn" is not selected. A
        // lifecycle record at INFO passes, as does an ERROR record from any operation.
        return string.Equals(record.Operation, "service.lifecycle", StringComparison.Ordinal) ||
            string.Equals(record.Level, "WARN", StringComparison.Ordinal) ||
            string.Equals(record.Level, "ERROR", StringComparison.Ordinal);
    }

    /// <summary>
    /// Level takes precedence over operation: a service.lifecycle record logged at ERROR gets 1002,
    /// not 1000.
    /// </summary>
    private static int ResolveEventId(StructuredLogRecord record) =>
        record.Level switch
        {
            "ERROR" => ErrorEventId,
            "WARN" => WarningEventId,
            _ => LifecycleEventId,
        };

    private static WindowsEventLogEntryKind ResolveKind(StructuredLogRecord record) =>
        record.Level switch
        {
            "ERROR" => WindowsEventLogEntryKind.Error,
            "WARN" => WindowsEventLogEntryKind.Warning,
            _ => WindowsEventLogEntryKind.Information,
        };

    private sealed class SystemWindowsEventLogWriter : IWindowsEventLogWriter
    {
        public void Write(WindowsEventLogEntry entry)
        {
            ArgumentNullException.ThrowIfNull(entry);
            // A new EventLog on the local machine (".") is opened for each entry and disposed
            // after the write.
            using var eventLog = new EventLog(LogName, ".", SourceName);
            // An entry kind outside the three mapped values throws with a message key instead of
            // writing anything.
            var entryType = entry.Kind switch
            {
                WindowsEventLogEntryKind.Information => EventLogEntryType.Information,
                WindowsEventLogEntryKind.Warning => EventLogEntryType.Warning,
                WindowsEventLogEntryKind.Error => EventLogEntryType.Error,
                _ => throw new InvalidOperationException("edge.eventLog.invalidEntryKind"),
            };

            eventLog.WriteEntry(entry.Message, entryType, entry.EventId);
        }
    }
}
