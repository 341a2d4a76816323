/*
 * Severity levels for event log entries. Information is first, so it is the default value.
 */
namespace Prirelix.Edge.Service.Diagnostics
{
    internal enum WindowsEventLogEntryKind
    {
        Information,
        Warning,
        Error,
    }
}
