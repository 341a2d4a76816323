using Prirelix.Edge.Contracts.Diagnostics;

namespace Prirelix.Edge.Service.ControlPipe.Diagnostics;

/// <summary>
/// File-backed structured-log sink for the running EDGE Service process. The
/// diagnostics bundle collector later reads recent logs from the same directory.
/// </summary>
/// <remarks>
/// All lines go to a single fixed file name (<see cref="FileName"/>). Writes are
/// serialized under a lock so concurrent callers cannot lose appends or tear lines;
/// each append is written through and flushed to disk.
/// </remarks>
internal sealed class ProgramDataStructuredLogSink : IStructuredLogSink
{
    private const string FileName = "Prirelix.Edge.Service.jsonl";

    private readonly string path;
    private readonly Lock writeLock = new();

    internal ProgramDataStructuredLogSink(string logsDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logsDirectory);

        this.path = Path.Combine(logsDirectory, FileName);
    }

    /// <inheritdoc />
    public void Write(StructuredLogRecord record, ReadOnlyMemory<byte> utf8JsonLine)
    {
        ArgumentNullException.ThrowIfNull(record);

        // An empty line is rejected before the lock so no empty append ever reaches the file.
        if (utf8JsonLine.IsEmpty)
        {
            throw new IOException("Structured log line is empty.");
        }

        using Lock.Scope scope = this.writeLock.EnterScope();

        // The directory is recreated per write, so a deleted logs folder is restored on the next
        // append.
        Directory.CreateDirectory(Path.GetDirectoryName(this.path)!);

        using FileStream stream = new(
            this.path,
            FileMode.Append,
            FileAccess.Write,
            FileShare.Read,
            bufferSize: 4096,
            FileOptions.WriteThrough);

        // The caller's bytes are written as given; this sink adds no newline, so each line must
        // carry its own terminator.
        stream.Write(utf8JsonLine.Span);
        // FileShare.Read lets the collector read tails while a write is open, matching its
        // ReadWrite share.
        stream.Flush(flushToDisk: true);
    }
}
