using System;

namespace Prirelix.Edge.Contracts.Diagnostics;

/// <summary>Writes complete structured log envelopes.</summary>
public interface IStructuredLogSink
{
    /// <summary>
    /// Receives the record together with its already-encoded UTF-8 JSON line.
    /// </summary>
    void Write(StructuredLogRecord record, ReadOnlyMemory<byte> utf8JsonLine);
}
