using System.Text;
using Prirelix.Edge.Contracts.Diagnostics;

namespace Prirelix.Edge.Service.Diagnostics;

/// <summary>
/// Writes each structured record as one readable key=value line to the operator text log next to
/// the JSON Lines log. Only the record's already validated and redacted fields are written.
/// </summary>
internal sealed class OperatorTextStructuredLogSink : IStructuredLogSink
{
    private const string FileName = "Prirelix.Edge.Service.log";

    private readonly string path;
    private readonly Lock writeLock = new();

    internal OperatorTextStructuredLogSink(string logsDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logsDirectory);

        this.path = Path.Combine(logsDirectory, FileName);
    }

    /// <inheritdoc />
    public void Write(StructuredLogRecord record, ReadOnlyMemory<byte> utf8JsonLine)
    {
        ArgumentNullException.ThrowIfNull(record);

        var line = new StringBuilder()
            .Append(record.Timestamp.UtcDateTime.ToString("O"))
            .Append(" [").Append(record.Level).Append(']')
            .Append(" component=").Append(record.Component)
            .Append(" operation=").Append(record.Operation)
            .Append(" action=").Append(record.Action)
            .Append(" result=").Append(record.Result);
        // Empty optional fields are left out, as the host's operator log leaves out a missing
        // error code.
        if (!string.IsNullOrEmpty(record.ErrorCode))
        {
            line.Append(" error_code=").Append(record.ErrorCode);
        }

        if (!string.IsNullOrEmpty(record.ReleaseId))
        {
            line.Append(" release_id=").Append(record.ReleaseId);
        }

        line.Append(" correlation_id=").Append(record.CorrelationId).Append('\n');

        using Lock.Scope scope = this.writeLock.EnterScope();
        Directory.CreateDirectory(Path.GetDirectoryName(this.path)!);
        using FileStream stream = new(
            this.path,
            FileMode.Append,
            FileAccess.Write,
            FileShare.Read,
            bufferSize: 4096,
            FileOptions.WriteThrough);
        stream.Write(Encoding.UTF8.GetBytes(line.ToString()));
        stream.Flush(flushToDisk: true);
    }
}
