/*
 * Writes one prepared entry to the Windows event log.
 */
namespace Prirelix.Edge.Service.Diagnostics
{
    internal interface IWindowsEventLogWriter
    {
        void Write(WindowsEventLogEntry entry);
    }
}
