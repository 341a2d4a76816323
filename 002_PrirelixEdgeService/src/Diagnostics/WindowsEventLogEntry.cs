namespace Prirelix.Edge.Service.Diagnostics
{
    /// <summary>
    /// One Windows event log entry: the event id, its severity and the message text.
    /// </summary>
    internal sealed record WindowsEventLogEntry(int EventId, WindowsEventLogEntryKind Kind, string Message);
}
