using Prirelix.Edge.Contracts.Diagnostics;

namespace Prirelix.Edge.Service.Diagnostics;

/// <summary>
/// Writes the ProgramData JSON Lines log first, then attempts the Event Log mirror.
/// File persistence is authoritative; an Event Log failure must not discard the durable file record.
/// </summary>
internal sealed class ProgramDataAndEventLogStructuredSink : IStructuredLogSink
{
    private readonly IStructuredLogSink programDataSink;
    private readonly IStructuredLogSink eventLogSink;

    internal ProgramDataAndEventLogStructuredSink(
        IStructuredLogSink programDataSink,
        IStructuredLogSink eventLogSink)
    {
        ArgumentNullException.ThrowIfNull(programDataSink);
        ArgumentNullException.ThrowIfNull(eventLogSink);
        this.programDataSink = programDataSink;
        this.eventLogSink = eventLogSink;
    }

    public void Write(StructuredLogRecord record, ReadOnlyMemory<byte> utf8JsonLine)
    {
        // The file write runs outside the try block, so its failure propagates to the caller and
        // the Event Log mirror is never attempted for a record that was not persisted.
        programDataSink.Write(record, utf8JsonLine);
        try
        {
            eventLogSink.Write(record, utf8JsonLine);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            // Best-effort projection only. The ProgramData log already contains the same record.
        }
    }

    /// <summary>
    /// These exception types indicate process-level corruption and are allowed to propagate instead
    /// of being swallowed.
    /// </summary>
    private static bool IsFatal(Exception exception)
    {
        return exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
    }
}
