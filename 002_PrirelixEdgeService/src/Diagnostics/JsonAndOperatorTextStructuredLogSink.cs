using Prirelix.Edge.Contracts.Diagnostics;

namespace Prirelix.Edge.Service.Diagnostics;

/// <summary>
/// Writes every record to the JSON Lines log first and then to the operator text log, so the
/// text log never holds a record the JSON log lacks.
/// </summary>
internal sealed class JsonAndOperatorTextStructuredLogSink : IStructuredLogSink
{
    private readonly IStructuredLogSink jsonSink;
    private readonly OperatorTextStructuredLogSink operatorTextSink;

    internal JsonAndOperatorTextStructuredLogSink(
        IStructuredLogSink jsonSink,
        OperatorTextStructuredLogSink operatorTextSink)
    {
        ArgumentNullException.ThrowIfNull(jsonSink);
        ArgumentNullException.ThrowIfNull(operatorTextSink);
        this.jsonSink = jsonSink;
        this.operatorTextSink = operatorTextSink;
    }

    public void Write(StructuredLogRecord record, ReadOnlyMemory<byte> utf8JsonLine)
    {
        jsonSink.Write(record, utf8JsonLine);
        operatorTextSink.Write(record, utf8JsonLine);
    }
}
