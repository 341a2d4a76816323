/*
 * Writes one event end to end: the factory builds and validates a record, StructuredLogJson turns
 * it into a line, and the sink receives both the record and the line. Only the sink call is
 * wrapped here, because errors from creating and serializing the record already arrive as
 * StructuredLoggingException with their own reasons.
 */
#nullable enable

using System;

namespace Prirelix.Edge.Contracts.Diagnostics;

public sealed class StructuredLogger
{
    private readonly StructuredLogFactory factory;
    private readonly IStructuredLogSink sink;

    public StructuredLogger(StructuredLogFactory factory, IStructuredLogSink sink)
    {
        this.factory = factory ?? throw new StructuredLoggingException(StructuredLoggingFailureReason.InvalidMetadata);
        // The exception carries only a reason, so a missing factory is reported as InvalidMetadata
        // and a missing sink as SinkFailure.
        this.sink = sink ?? throw new StructuredLoggingException(StructuredLoggingFailureReason.SinkFailure);
    }

    public StructuredLogRecord Write(StructuredLogEvent logEvent)
    {
        var record = factory.Create(logEvent);
        var line = StructuredLogJson.SerializeLine(record);
        try
        {
            sink.Write(record, line);
            return record;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            // Any non-fatal sink exception, including a StructuredLoggingException thrown by the
            // sink itself, is reported as SinkFailure.
            throw new StructuredLoggingException(StructuredLoggingFailureReason.SinkFailure);
        }
    }

    public IDisposable BeginCorrelationScope() => factory.BeginCorrelationScope();

    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
}
